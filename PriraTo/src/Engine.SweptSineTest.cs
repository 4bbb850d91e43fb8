/*
 * Runs one complete swept-sine measurement: it checks the setup, plays the sweep, captures the
 * inputs, cleans up the recordings and analyses them. SweptSineTest first makes sure every active
 * sweep output shares the same sweep settings. It then takes one generator file per output from
 * PrepareGenerators and plays them through AsioOut while the AsioOut_AudioAvailable handler and
 * the processSweptSineTestData thread run, writing the inputs to working WAV files. Settling data
 * and device latencies are trimmed, per-input latency can be measured with
 * CalculateInputChannelLatency, and outputs and inputs are merged into one file. One of five modes
 * analyses that file and reports and saves the results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Serialization;
using Hdf5DotNetTools;
using HDF.PInvoke;
using MathNet.Numerics.LinearAlgebra;
using NAudio.Wave;
using SignalProcessing.Library;
using static PriraTo.Engine;


namespace PriraTo
{
    public partial class Engine
    {
        /// <summary>
        /// Reads the Engine fields activeInputs, activeOutputs, activeChannels, activeInputsString,
        /// crossChannels, deviceCapabilities, multiplexingWaveProvider, waveFileReaderGen and
        /// waveProviderGen without assigning them, so they must be ready by the time each is used.
        /// Each validation failure is reported through OnFeedback with an ERROR tag, and the method
        /// then returns. The method also changes output channels: SweepTime takes the requested
        /// duration, and non-sweep outputs are switched off.
        /// </summary>
        private void SweptSineTest(SweptSineTestSettings sweptSineTestSettings)
        {
            // Alias of the current instance. It is used only for the progress call inside the
            // timed playback loop; everywhere else the members are called directly.
            Engine gen = this;
            // Holds a copy of the sweep settings of the first active sweep output. Every later
            // active sweep output is compared against it field by field, and any difference stops
            // the test before generation starts.
            SweepSineSettings parameters = new SweepSineSettings();
            bool found = false;
            // Loop counters shared by every section of the method. n is reused as the active-input
            // position during latency measurement, then as a channel or pair index in the analysis
            // modes, so each section resets it before use.
            int i, j, k, n;
            float[] interleavedSamples;
            float[] interleavedSamplesGen;
            float[] samplesIn;
            XmlSerializer settingsXSerializer;

            //
            //
            // CHECKING THE SWEPT SINE SETTINGS FOR ALL OUTPUT CHANNELS
            // ========================================================
            //
            //

            for (i = 0; i < OutputChannels.Count; i++)
            {
                // Only sweep outputs take part in this test. Every other signal type falls through
                // to the default branch and is switched off, whether it was active or not.
                switch (OutputChannels[i].SignalType)
                {
                    case GeneratorSignalType.Sweep:
                        // Inactive sweep outputs are skipped entirely: their SweepTime is not
                        // overwritten and they are not compared with the reference settings.
                        if (OutputChannels[i].IsActive)
                        {
                            // The requested test duration overrides the channel's own sweep time.
                            // Every active sweep output receives the same Duration before it is
                            // copied or compared, so the SweepTime comparison below always
                            // matches.
                            OutputChannels[i].SweepSine.SweepTime = sweptSineTestSettings.Duration;
                            // The first active sweep output in OutputChannels order becomes the
                            // reference. Its nine sweep fields are copied once, and found keeps
                            // any later channel from replacing them.
                            if (!found)
                            {
                                parameters.StartFrequency = OutputChannels[i].SweepSine.StartFrequency;
                                parameters.EndFrequency = OutputChannels[i].SweepSine.EndFrequency;
                                parameters.SweepMode = OutputChannels[i].SweepSine.SweepMode;
                                parameters.SweepTime = OutputChannels[i].SweepSine.SweepTime;
                                parameters.Repetitions = OutputChannels[i].SweepSine.Repetitions;
                                parameters.Silence = OutputChannels[i].SweepSine.Silence;
                                parameters.FadeMode = OutputChannels[i].SweepSine.FadeMode;
                                parameters.FadeIn = OutputChannels[i].SweepSine.FadeIn;
                                parameters.FadeOut = OutputChannels[i].SweepSine.FadeOut;
                                found = true;
                            }
                            else
                            {
                                // A mismatch in frequency range, sweep mode, time, repetitions,
                                // silence, fade mode or fade lengths between active sweep outputs
                                // cancels the test before any generator file is prepared. The
                                // fields are compared with !=, so even a very small numeric
                                // difference counts as a mismatch.
                                if ((OutputChannels[i].SweepSine.StartFrequency != parameters.StartFrequency) ||
                                    (OutputChannels[i].SweepSine.EndFrequency != parameters.EndFrequency) ||
                                    (OutputChannels[i].SweepSine.SweepMode != parameters.SweepMode) ||
                                    (OutputChannels[i].SweepSine.SweepTime != parameters.SweepTime) ||
                                    (OutputChannels[i].SweepSine.Repetitions != parameters.Repetitions) ||
                                    (OutputChannels[i].SweepSine.Silence != parameters.Silence) ||
                                    (OutputChannels[i].SweepSine.FadeMode != parameters.FadeMode) ||
                                    (OutputChannels[i].SweepSine.FadeIn != parameters.FadeIn) ||
                                    (OutputChannels[i].SweepSine.FadeOut != parameters.FadeOut))
                                {
                                    OnFeedback("ERROR", "Inconsistency between outputs with the sweep sine settings. Please check these settings.");
                                    OnFeedback("ERROR", "Operation canceled.");
                                    return;
                                }
                            }
                        }
                        break;
                    default:
                        // Non-sweep outputs are deactivated even if the user had them active. As a
                        // result, later lookups of the first active output, and the IsActive
                        // checks in the analysis, see sweep outputs only. The change stays on the
                        // channel after the test.
                        OutputChannels[i].IsActive = false;
                        break;
                }
            }

            // PrepareGenerators returns one GenResult per output channel, indexed like
            // OutputChannels. In each entry, result holds either a generator WAV path or an error
            // text, peak holds the normalised peak level, and eqfound and succeed are status
            // flags. Later code skips entries whose result is empty.
            GenResult[] generators = PrepareGenerators(sweptSineTestSettings.ApplyEqualization);

            for (i = 0; i < OutputChannels.Count; i++)
            {
                // The check runs over every output channel, active or not, so a missing EQ file on
                // any channel cancels the test.
                if (!generators[i].eqfound)
                {
                    OnFeedback("ERROR", $"The EQ file for {OutputChannels[i].Name} doesn't exist.");
                    OnFeedback("ERROR", "Operation canceled.");
                    return;
                }
                // A failed generator is reported in one of three ways, depending on what result
                // and peak contain. Every path reports "Operation canceled." and then returns.
                if (!generators[i].succeed)
                {
                    // When result ends in .wav, a file name came back together with the failure,
                    // and this branch reports it as an over-level signal. The volts shown are peak
                    // times VMax: peak 1.2 with VMax 5 V prints 6.00 V against the 5 V limit.
                    if (generators[i].result.EndsWith(".wav"))
                    {
                        OnFeedback("ERROR", "The output (Output Channel " + (i + 1).ToString() + ") signal maximum peak value is " + (generators[i].peak * OutputChannels[i].VMax).ToString("0.00") + " V. It exceeds " + OutputChannels[i].VMax.ToString() + " V.");
                        OnFeedback("ERROR", "You should reduce the level of this output signal and/or check the equalization results.");
                        OnFeedback("ERROR", "Operation canceled.");
                        return;
                    }
                    else if (generators[i].peak > 1)
                    {
                        OnFeedback("ERROR", "The output (Output Channel " + (i + 1).ToString() + ") signal maximum peak value is " + (generators[i].peak * OutputChannels[i].VMax).ToString("0.00") + " V. It exceeds " + OutputChannels[i].VMax.ToString() + " V.");
                        OnFeedback("ERROR", "You should reduce the level of this output signal and/or check the equalization results.");
                        OnFeedback("ERROR", "Operation canceled.");
                    }
                    else
                    {
                        // Any other failure: result carries an error text rather than a path, and
                        // it is printed unchanged after the channel number.
                        OnFeedback("ERROR", "Error with Output Channel " + (i + 1).ToString() + ":");
                        OnFeedback("ERROR", generators[i].result);
                        OnFeedback("ERROR", "Operation canceled.");
                    }
                    return;
                }
            }

            // Index of the first active output. After the deactivation above, this is always a
            // sweep output. It selects the generator used for timing and for latency measurement
            // without a reference, and its sweep limits bound the analysed frequencies. FindIndex
            // returns -1 when no output is active, so at least one active sweep output is
            // required.
            int index = OutputChannels.FindIndex(f => f.IsActive == true);

            // The generator file of that first active output sets the playback length, and its
            // SampleCount gives the number of frames.
            WaveFileReader reader = new WaveFileReader(generators[index].result);
            double testDuration = reader.SampleCount / deviceCapabilities.SampleRate;
            // Adds a margin to the playback time: four device buffers plus the input and output
            // latency times, which are given in milliseconds. Example at 48000 Hz with a 512-frame
            // buffer and 10 ms plus 12 ms latency: 4 × 512 / 48000 ≈ 0.0427 s plus 0.022 s, about
            // 0.065 s more.
            testDuration += 4 * (double)deviceCapabilities.BufferSize / deviceCapabilities.SampleRate + ((double)deviceCapabilities.InputLatencyTime + (double)deviceCapabilities.OutputLatencyTime) / 1000;

            // The reader is needed only for its length. It is closed at once so the generator file
            // is not held open during playback.
            reader.Close();
            reader.Dispose();
            reader = null;

            //
            //
            // PLAYBACK & RECORDING THREAD
            // ===========================
            //
            //

            processDataThread = new Thread(delegate () {
                // The background thread runs processSweptSineTestData for the whole recording.
                // processDataThreadRunning is raised just before Start and lowered after the timed
                // loop ends.
                processSweptSineTestData();
            });
            // Per-buffer work arrays are allocated before the thread starts and before the device
            // plays. timeSignalIn has one row per buffer frame and one column per input channel.
            // timeSignalInFloat holds one interleaved buffer of the active inputs.
            // circularBufferIn can queue up to 1000 float arrays.
            timeSignalIn = new double[deviceCapabilities.BufferSize, InputChannels.Count];
            timeSignalInFloat = new float[activeInputs.Count * deviceCapabilities.BufferSize];
            circularBufferIn = new CircularBuffer<float[]>(1000);
            processDataThreadRunning = true;
            processDataThread.Start();

            //
            //
            // AUDIO DEVICE SPECIFICATION
            // ==========================
            //
            //

            asioOut = new AsioOut(SelectedDevice);
            // Recording starts at the first hardware input channel, so hardware input k appears as
            // recorded channel k.
            asioOut.InputChannelOffset = 0;
            // The recording field, not the user's Recording setting, controls the working inputs
            // file. Later sections always open Swept Sine Test - Inputs.wav in the working data
            // folder, so they rely on this writer having produced it. The file is 32-bit float
            // with one channel per active input.
            if (recording == true)
            {
                WaveFormat waveFormat = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);
                string filename = userAppDataPath + @"\Working Data\Swept Sine Test - Inputs.wav";
                _writerIn = new WaveFileWriter(filename, waveFormat);
            }

            // Folder and path of the optional user time-data recording. They stay empty when
            // Recording is off, and only that recording uses them.
            string dataFolder = "";
            string dataFile = "";

            // The three format branches differ only in the extension they search for and build.
            // Each ends with a path ending in _temp.wav, because the capture is always written as
            // a float WAV first and turned into the chosen format after playback.
            if (sweptSineTestSettings.Recording == true)
            {
                switch (sweptSineTestSettings.TimeDataRecordingSettings.RecordingFileFormatType)
                {
                    case RecordingFileFormatTypes.WAV:
                        dataFolder = applicationSettings.DataFolder;
                        // The data folder is created on demand, so a fresh configuration can
                        // record without preparing it.
                        if (!Directory.Exists(dataFolder)) Directory.CreateDirectory(dataFolder);
                        if (sweptSineTestSettings.TimeDataRecordingSettings.AutoIncrementFilename)
                        {
                            // Auto-increment picks one more than the highest numeric suffix
                            // already present. Example: with rec_0.wav and rec_3.wav in the
                            // folder, maxInc ends at 4 and the new file is rec_4.wav. A suffix
                            // that does not parse leaves inc at 0, so it can raise maxInc to 1 at
                            // most.
                            int maxInc = 0;
                            int inc;
                            IEnumerable<string> files = Directory.EnumerateFiles(dataFolder, sweptSineTestSettings.TimeDataRecordingSettings.Filename + "_*.wav", SearchOption.TopDirectoryOnly);
                            foreach (string file in files)
                            {
                                // The full path is split on underscores and only the last piece is
                                // kept, so underscores earlier in the folder or base name do not
                                // matter. rec_3.wav yields 3 once .wav is removed.
                                string[] parts = file.Split(new string[] { "_" }, StringSplitOptions.None);
                                string part = parts[parts.GetLength(0) - 1].Replace(".wav", "");
                                int.TryParse(part, out inc);
                                // Directory enumeration gives no particular order, and taking the
                                // maximum makes the chosen number independent of that order.
                                if (inc >= maxInc) maxInc = inc + 1;
                            }
                            dataFile = dataFolder + "\\" + sweptSineTestSettings.TimeDataRecordingSettings.Filename + "_" + maxInc.ToString() + ".wav";
                        }
                        else
                        {
                            // Without auto-increment, the same name is used on every run.
                            dataFile = dataFolder + "\\" + sweptSineTestSettings.TimeDataRecordingSettings.Filename + ".wav";
                        }

                        // Marks the capture as temporary. The _temp suffix is removed or replaced
                        // after the latency step, depending on the chosen format.
                        dataFile = dataFile.Replace(".wav", "_temp.wav");
                        break;
                    case RecordingFileFormatTypes.HDF5:
                        dataFolder = applicationSettings.DataFolder;
                        if (!Directory.Exists(dataFolder)) Directory.CreateDirectory(dataFolder);
                        if (sweptSineTestSettings.TimeDataRecordingSettings.AutoIncrementFilename)
                        {
                            // Same numbering rule as the WAV branch, applied to existing
                            // Filename_*.h5 files, so numbering continues separately for each
                            // format.
                            int maxInc = 0;
                            int inc;
                            IEnumerable<string> files = Directory.EnumerateFiles(dataFolder, sweptSineTestSettings.TimeDataRecordingSettings.Filename + "_*.h5", SearchOption.TopDirectoryOnly);
                            foreach (string file in files)
                            {
                                string[] parts = file.Split(new string[] { "_" }, StringSplitOptions.None);
                                string part = parts[parts.GetLength(0) - 1].Replace(".h5", "");
                                int.TryParse(part, out inc);
                                if (inc >= maxInc) maxInc = inc + 1;
                            }
                            dataFile = dataFolder + "\\" + sweptSineTestSettings.TimeDataRecordingSettings.Filename + "_" + maxInc.ToString() + ".h5";
                        }
                        else
                        {
                            dataFile = dataFolder + "\\" + sweptSineTestSettings.TimeDataRecordingSettings.Filename + ".h5";
                        }

                        // The final file will be .h5, but the capture itself goes to a WAV named
                        // _temp.wav. The conversion to HDF5 happens after latency removal.
                        dataFile = dataFile.Replace(".h5", "_temp.wav");
                        break;
                    case RecordingFileFormatTypes.MATLAB:
                        dataFolder = applicationSettings.DataFolder;
                        if (!Directory.Exists(dataFolder)) Directory.CreateDirectory(dataFolder);
                        if (sweptSineTestSettings.TimeDataRecordingSettings.AutoIncrementFilename)
                        {
                            // Same numbering rule again, applied to existing Filename_*.mat files
                            // in the data folder.
                            int maxInc = 0;
                            int inc;
                            IEnumerable<string> files = Directory.EnumerateFiles(dataFolder, sweptSineTestSettings.TimeDataRecordingSettings.Filename + "_*.mat", SearchOption.TopDirectoryOnly);
                            foreach (string file in files)
                            {
                                string[] parts = file.Split(new string[] { "_" }, StringSplitOptions.None);
                                string part = parts[parts.GetLength(0) - 1].Replace(".mat", "");
                                int.TryParse(part, out inc);
                                if (inc >= maxInc) maxInc = inc + 1;
                            }
                            dataFile = dataFolder + "\\" + sweptSineTestSettings.TimeDataRecordingSettings.Filename + "_" + maxInc.ToString() + ".mat";
                        }
                        else
                        {
                            dataFile = dataFolder + "\\" + sweptSineTestSettings.TimeDataRecordingSettings.Filename + ".mat";
                        }

                        // As with HDF5, the capture goes to _temp.wav and is exported to a .mat
                        // file after latency removal.
                        dataFile = dataFile.Replace(".mat", "_temp.wav");
                        break;
                }

                // The user recording writer is opened here and closed after playback. It has one
                // float channel per active input, the same layout as the working inputs file.
                WaveFormat waveFormat = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);
                recordingWriterIn = new WaveFileWriter(dataFile, waveFormat);
            }
            // Sets up simultaneous playback and recording. The multiplexingWaveProvider field,
            // prepared before this point, feeds the outputs. InputChannels.Count hardware inputs
            // are recorded, which can be more than the active inputs written to file.
            asioOut.InitRecordAndPlayback(multiplexingWaveProvider, InputChannels.Count, (int)deviceCapabilities.SampleRate);
            // Receives one interleaved buffer of every recorded hardware input, so its size is
            // InputChannels.Count × BufferSize floats.
            interleavedSamplesIn = new float[InputChannels.Count * deviceCapabilities.BufferSize];


            //
            //
            // PLAYBACK & RECORDING
            // ====================
            //
            //

            Stopwatch stopwatch = new Stopwatch();
            // The handler is attached before Play so that the first buffer the device delivers is
            // already handled.
            asioOut.AudioAvailable += AsioOut_AudioAvailable;
            asioOut.Play();
            stopwatch.Start();
            // Timing loop. It polls the stopwatch continuously, without sleeping, and sends
            // progress through OnTimeUpdated until testDuration seconds have passed.
            do
            {
                gen.OnTimeUpdated("Time elapsed (s): ", stopwatch.Elapsed.TotalSeconds, testDuration);
                // When recdata exists, a snapshot array of its current contents is passed to
                // OnTimeDataRecorded on each pass of the loop.
                if (recdata != null) OnTimeDataRecorded(recdata.ToArray());
            } while (stopwatch.Elapsed.TotalSeconds < testDuration);

            // Lowers the flag the data thread runs under, gives the thread one second to finish on
            // its own, and then aborts it.
            processDataThreadRunning = false;
            Thread.Sleep(1000);
            processDataThread.Abort();
            // Reports the full duration, so progress displays end exactly at the planned total.
            OnTimeUpdated("Time elapsed (s): ", testDuration, testDuration);

            // The device is stopped and the handler detached before the input writers are closed
            // below, so no callback can write into a writer that is already closed.
            if (asioOut != null)
            {
                if (asioOut.PlaybackState != NAudio.Wave.PlaybackState.Stopped)
                {
                    stopwatch.Stop();
                    asioOut.Stop();
                }
                asioOut.AudioAvailable -= AsioOut_AudioAvailable;
                asioOut.Dispose();
                asioOut = null;
            }
            if (recording == true)
            {
                _writerIn.Close();
                _writerIn.Dispose();
                _writerIn = null;
            }
            // The generator readers used during playback are released, so the generator files can
            // be read, trimmed or replaced by the steps below.
            waveFileReaderGen.Close();
            waveFileReaderGen.Dispose();
            waveFileReaderGen = null;
            // Each provider is closed if it is a WaveFileReader. Any exception, including a failed
            // cast or a null entry, is ignored so that every provider gets a chance to close.
            for (i = 0; i < waveProviderGen.Length; i++)
            {
                try
                {
                    WaveFileReader wfr = (WaveFileReader)waveProviderGen[i];
                    wfr.Close();
                    wfr.Dispose();
                }
                catch { }
            }
            waveProviderGen = null;
            multiplexingWaveProvider = null;
            // Closing the user recording writer completes its WAV header lengths, which the
            // latency step below needs in order to read the file correctly.
            if (sweptSineTestSettings.Recording == true)
            {
                recordingWriterIn.Close();
                recordingWriterIn.Dispose();
                recordingWriterIn = null;
            }


            //
            //
            // REMOVING SETTLING DATA
            // ======================
            //
            //

            if (applicationSettings.SettlingTime != 0.0)
            {
                // Settling time in frames, rounded up. Example: 0.5 s at 48000 Hz gives 24000
                // frames, and 0.00001 s gives 0.48, which rounds up to 1 frame.
                int scanDataSettlingSamples = (int)Math.Ceiling(applicationSettings.SettlingTime * deviceCapabilities.SampleRate);
                //
                double nSecondsAcq;
                int nSamplesAcq;
                int nChanSamplesAcq;
                float[] acquiredData;
                Matrix<double> acquiredDataMat;
                Vector<double>[] acquiredDataVec;

                // Reads the whole working inputs file into memory. SampleCount counts frames, so
                // the array holds frames × channels floats.
                WaveFileReader wav1 = new WaveFileReader(userAppDataPath + @"\Working Data\Swept Sine Test - Inputs.wav");
                ISampleProvider sample1 = wav1.ToSampleProvider();
                nChanSamplesAcq = wav1.WaveFormat.Channels;
                nSamplesAcq = (int)wav1.SampleCount;
                acquiredData = new float[nChanSamplesAcq * nSamplesAcq];
                sample1.Read(acquiredData, 0, acquiredData.Length);
                wav1.Close();
                wav1.Dispose();
                wav1 = null;
                // De-interleaves the samples: sample i belongs to frame i / channels and channel i
                // % channels. Example with 3 channels: sample 7 is frame 2, channel 1.
                acquiredDataMat = Matrix<double>.Build.Dense(nSamplesAcq, nChanSamplesAcq);
                for (i = 0; i < acquiredData.Length; i++)
                {
                    int col = i % nChanSamplesAcq;
                    int row = i / nChanSamplesAcq;
                    acquiredDataMat[row, col] = acquiredData[i];
                }
                acquiredDataVec = new Vector<double>[nChanSamplesAcq];
                for (j = 0; j < nChanSamplesAcq; j++)
                {
                    // Each channel keeps its frames from scanDataSettlingSamples onward. With
                    // 480000 frames and 24000 settling frames, 456000 remain.
                    acquiredDataVec[j] = Vector<double>.Build.Dense(nSamplesAcq - scanDataSettlingSamples);
                    acquiredDataMat.Column(j).CopySubVectorTo(acquiredDataVec[j], scanDataSettlingSamples, 0, nSamplesAcq - scanDataSettlingSamples);
                }
                // From here on, nSamplesAcq is the trimmed length used when writing the reduced
                // file.
                nSamplesAcq = acquiredDataVec[0].Count;

                WaveFormat waveFormatSettled = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, nChanSamplesAcq);
                WaveFileWriter writerWavSettled = new WaveFileWriter(userAppDataPath + @"\Working Data\Swept Sine Test - Inputs - Reduced.wav", waveFormatSettled);
                samplesIn = new float[1];
                // Re-interleaves frame by frame and channel by channel, producing the same float
                // WAV layout the other steps read.
                for (i = 0; i < nSamplesAcq; i++)
                {
                    for (j = 0; j < nChanSamplesAcq; j++)
                    {
                        writerWavSettled.WriteSample((float)acquiredDataVec[j][i]);
                    }
                }
                writerWavSettled.Close();
                writerWavSettled.Dispose();
                writerWavSettled = null;
                // The trimmed file replaces the original under the same name, so later steps need
                // not know whether trimming happened.
                System.IO.File.Delete(userAppDataPath + @"\Working Data\Swept Sine Test - Inputs.wav");
                System.IO.File.Move(userAppDataPath + @"\Working Data\Swept Sine Test - Inputs - Reduced.wav", userAppDataPath + @"\Working Data\Swept Sine Test - Inputs.wav");

                // Each generator file gets the same cut so it stays aligned with the inputs.
                // Outputs whose result is empty have no file and are skipped.
                for (k = 0; k < generators.Length; k++)
                {
                    if (generators[k].result != "")
                    {
                        // Generator files are read with their own channel count, so the same
                        // de-interleave step serves mono and multichannel generator files alike.
                        WaveFileReader wav2 = new WaveFileReader(generators[k].result);
                        ISampleProvider sample2 = wav2.ToSampleProvider();
                        nChanSamplesAcq = wav2.WaveFormat.Channels;
                        nSamplesAcq = (int)wav2.SampleCount;
                        acquiredData = new float[nChanSamplesAcq * nSamplesAcq];
                        sample2.Read(acquiredData, 0, acquiredData.Length);
                        wav2.Close();
                        wav2.Dispose();
                        wav2 = null;
                        acquiredDataMat = Matrix<double>.Build.Dense(nSamplesAcq, nChanSamplesAcq);
                        for (i = 0; i < acquiredData.Length; i++)
                        {
                            int col = i % nChanSamplesAcq;
                            int row = i / nChanSamplesAcq;
                            acquiredDataMat[row, col] = acquiredData[i];
                        }
                        acquiredDataVec = new Vector<double>[nChanSamplesAcq];
                        for (j = 0; j < nChanSamplesAcq; j++)
                        {
                            acquiredDataVec[j] = Vector<double>.Build.Dense(nSamplesAcq - scanDataSettlingSamples);
                            acquiredDataMat.Column(j).CopySubVectorTo(acquiredDataVec[j], scanDataSettlingSamples, 0, nSamplesAcq - scanDataSettlingSamples);
                        }
                        nSamplesAcq = acquiredDataVec[0].Count;

                        WaveFormat waveFormatSettled2 = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, nChanSamplesAcq);
                        // The trimmed copy is written beside the generator file under a " -
                        // Reduced" name, then moved over the original, which is deleted first.
                        WaveFileWriter writerWavSettled2 = new WaveFileWriter(generators[k].result.Replace(".wav", " - Reduced.wav"), waveFormatSettled2);
                        samplesIn = new float[1];
                        for (i = 0; i < nSamplesAcq; i++)
                        {
                            for (j = 0; j < nChanSamplesAcq; j++)
                            {
                                writerWavSettled2.WriteSample((float)acquiredDataVec[j][i]);
                            }
                        }
                        writerWavSettled2.Close();
                        writerWavSettled2.Dispose();
                        writerWavSettled2 = null;
                        System.IO.File.Delete(generators[k].result);
                        System.IO.File.Move(generators[k].result.Replace(".wav", " - Reduced.wav"), generators[k].result);
                    }
                }
            }

            // Only the input latency is removed from the user recording, not the output latency.
            // The working inputs file loses both further below.
            if (sweptSineTestSettings.Recording == true)
            {
                OnFeedback("INFO", "Removing input latency (device characteristics) from inputs (time data recording)...");

                WaveFileReader wav1 = new WaveFileReader(dataFile);
                ISampleProvider sample1 = wav1.ToSampleProvider();
                // Position is a byte offset within the data: 4 bytes per float sample, times the
                // active inputs, times the latency in frames. Example: 2 inputs and 256 frames of
                // latency start reading at byte 2048.
                wav1.Position = 4 * activeInputs.Count * deviceCapabilities.InputLatency;

                WaveFormat waveFormat = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);
                WaveFileWriter writer1 = new WaveFileWriter(dataFile.Replace("_temp.wav", "_temp2.wav"), waveFormat);

                // Number of frames left after the skipped latency. The loop below copies exactly
                // that many frames, reading one frame per call.
                long totalSamples = wav1.SampleCount;
                totalSamples = totalSamples - deviceCapabilities.InputLatency;
                samplesIn = new float[activeInputs.Count];
                for (i = 0; i < totalSamples; i++)
                {
                    sample1.Read(samplesIn, 0, activeInputs.Count);
                    for (j = 0; j < activeInputs.Count; j++)
                    {
                        writer1.WriteSample(samplesIn[j]);
                    }
                }

                writer1.Close();
                writer1.Dispose();
                writer1 = null;
                wav1.Close();
                wav1.Dispose();
                wav1 = null;

                // The original is replaced through a second temporary file, which is then removed.
                // The _temp name stays until the format step below.
                System.IO.File.Delete(dataFile);
                System.IO.File.Copy(dataFile.Replace("_temp.wav", "_temp2.wav"), dataFile, true);
                System.IO.File.Delete(dataFile.Replace("_temp.wav", "_temp2.wav"));

                // WAV output needs only the _temp suffix removed. dataFile then points to the
                // final file.
                if (sweptSineTestSettings.TimeDataRecordingSettings.RecordingFileFormatType == RecordingFileFormatTypes.WAV)
                {
                    System.IO.File.Copy(dataFile, dataFile.Replace("_temp.wav", ".wav"), true);
                    System.IO.File.Delete(dataFile);
                    dataFile = dataFile.Replace("_temp.wav", ".wav");
                }
                // HDF5 output: the cleaned capture is loaded into a matrix with one row per frame
                // and one column per active input, then written as one dataset per input.
                if (sweptSineTestSettings.TimeDataRecordingSettings.RecordingFileFormatType == RecordingFileFormatTypes.HDF5)
                {
                    wav1 = new WaveFileReader(dataFile);
                    totalSamples = wav1.SampleCount;
                    sample1 = wav1.ToSampleProvider();
                    Matrix<float> timeData = Matrix<float>.Build.Dense((int)totalSamples, activeInputs.Count);
                    samplesIn = new float[activeInputs.Count];
                    for (i = 0; i < totalSamples; i++)
                    {
                        sample1.Read(samplesIn, 0, activeInputs.Count);
                        for (j = 0; j < activeInputs.Count; j++)
                        {
                            timeData[i, j] = samplesIn[j];
                        }
                    }

                    H5.open();
                    // ACC_TRUNC creates the .h5 file, replacing any existing file with that name.
                    h5fileId = H5F.create(dataFile.Replace("_temp.wav", ".h5"), H5F.ACC_TRUNC);
                    // File layout: the group time_data carries a sampling_frequency attribute and
                    // holds the datasets input_1, input_2 and so on.
                    h5datagroupId = H5G.create(h5fileId, "time_data");
                    Hdf5.WriteAttribute(h5datagroupId, "sampling_frequency", deviceCapabilities.SampleRate);
                    // Each dataset is one-dimensional with a fixed length equal to the frame
                    // count. The chunk size is set to that whole length, so each dataset is stored
                    // as a single chunk.
                    rank = 1;
                    currentDims = new ulong[rank];
                    maxDims = new ulong[rank];
                    currentDims[0] = (ulong)totalSamples;
                    maxDims[0] = currentDims[0];
                    h5spaceId = H5S.create_simple(rank, currentDims, maxDims);
                    h5propId = H5P.create(H5P.DATASET_CREATE);
                    int status = H5P.set_chunk(h5propId, rank, currentDims);
                    k = 0;
                    // k counts the active inputs found so far and selects matrix column k, so the
                    // recorded columns are taken to follow the order of the active entries in
                    // InputChannels. Dataset names count from 1.
                    for (i = 0; i < InputChannels.Count; i++)
                    {
                        if (InputChannels[i].IsActive)
                        {
                            h5datasetId = H5D.create(h5datagroupId, "input_" + (k + 1).ToString(), H5T.NATIVE_FLOAT, h5spaceId, H5P.DEFAULT, h5propId);
                            // The column array is pinned so its address cannot move while
                            // H5D.write reads from it. The handle is freed right after the write.
                            GCHandle pinnedArrayTime = GCHandle.Alloc(timeData.Column(k).ToArray(), GCHandleType.Pinned);
                            status = H5D.write(h5datasetId, H5T.NATIVE_FLOAT, H5S.ALL, H5S.ALL, H5P.DEFAULT, pinnedArrayTime.AddrOfPinnedObject());
                            pinnedArrayTime.Free();
                            // Channel metadata is written through the group handle, and each call
                            // names the input_k dataset it belongs to. The calibration date is
                            // stored as text.
                            Hdf5.WriteAttribute(h5datagroupId, "input_name", InputChannels[i].Name, "input_" + (k + 1).ToString());
                            Hdf5.WriteAttribute(h5datagroupId, "sensitivity", InputChannels[i].Sensitivity, "input_" + (k + 1).ToString());
                            Hdf5.WriteAttribute(h5datagroupId, "sensitivity_unit", InputChannels[i].SensitivityUnit, "input_" + (k + 1).ToString());
                            Hdf5.WriteAttribute(h5datagroupId, "calibration_date", InputChannels[i].CalibrationDate.ToString(), "input_" + (k + 1).ToString());
                            Hdf5.WriteAttribute(h5datagroupId, "dB_ref", InputChannels[i].dBRef, "input_" + (k + 1).ToString());
                            H5D.close(h5datasetId);
                            k++;
                        }
                    }
                    // The group, the file and then the library are closed in the reverse order of
                    // opening.
                    H5G.close(h5datagroupId);
                    H5F.close(h5fileId);
                    H5.close();

                    wav1.Close();
                    wav1.Dispose();
                    wav1 = null;
                    // Only the temporary WAV is deleted; the .h5 file stays, and dataFile is
                    // updated to point to it.
                    System.IO.File.Delete(dataFile);
                    dataFile = dataFile.Replace("_temp.wav", ".h5");
                }
                if (sweptSineTestSettings.TimeDataRecordingSettings.RecordingFileFormatType == RecordingFileFormatTypes.MATLAB)
                {
                    // MATLAB output: the data is loaded the same way as for HDF5, then the whole
                    // frames × inputs matrix is exported in one call.
                    wav1 = new WaveFileReader(dataFile);
                    totalSamples = wav1.SampleCount;
                    sample1 = wav1.ToSampleProvider();
                    Matrix<float> timeData = Matrix<float>.Build.Dense((int)totalSamples, activeInputs.Count);
                    samplesIn = new float[activeInputs.Count];
                    for (i = 0; i < totalSamples; i++)
                    {
                        sample1.Read(samplesIn, 0, activeInputs.Count);
                        for (j = 0; j < activeInputs.Count; j++)
                        {
                            timeData[i, j] = samplesIn[j];
                        }
                    }

                    // FileInfo supplies only the bare file name, from which the variable name is
                    // derived. For rec_4_temp.wav the variable is rec_4.
                    FileInfo fileInfo = new FileInfo(dataFile);
                    // The MATLAB variable name is the file name without "_temp.wav".
                    Export.MatlabBinaryMatrix(timeData, fileInfo.Name.Replace("_temp.wav", ""), dataFile.Replace("_temp.wav", ".mat"), false);

                    wav1.Close();
                    wav1.Dispose();
                    wav1 = null;
                    System.IO.File.Delete(dataFile);
                    dataFile = dataFile.Replace("_temp.wav", ".mat");
                }
            }


            //
            //
            // MEASURING AND REMOVING LATENCY AND CONCATENATING INPUTS AND OUTPUTS
            // ===================================================================
            //
            //

            OnFeedback("INFO", "Removing input & output latencies (device characteristics) from inputs...");
            // Both device latency counts, in frames, are skipped from the start of the working
            // inputs file. Example: 200 input frames and 300 output frames with 2 inputs set the
            // byte position to 4 × 2 × 500 = 4000.
            WaveFileReader wav = new WaveFileReader(userAppDataPath + @"\Working Data\Swept Sine Test - Inputs.wav");
            ISampleProvider sample = wav.ToSampleProvider();
            long samples = wav.SampleCount;
            wav.Position = 4 * activeInputs.Count * (deviceCapabilities.InputLatency + deviceCapabilities.OutputLatency);

            WaveFormat waveFormatLatencies = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);
            WaveFileWriter writerLatencies = new WaveFileWriter(userAppDataPath + @"\Working Data\Swept Sine Test - Inputs - Latencies removed.wav", waveFormatLatencies);

            samplesIn = new float[activeInputs.Count];

            // Copies every remaining frame. The count is the file's frame total minus both
            // latencies, read one frame at a time.
            for (i = 0; i < samples - (deviceCapabilities.InputLatency + deviceCapabilities.OutputLatency); i++)
            {
                sample.Read(samplesIn, 0, activeInputs.Count);
                for (j = 0; j < activeInputs.Count; j++)
                {
                    writerLatencies.WriteSample(samplesIn[j]);
                }
            }

            writerLatencies.Close();
            writerLatencies.Dispose();
            writerLatencies = null;
            wav.Close();
            wav.Dispose();
            wav = null;

            // The latency-free file takes the working inputs name again, so later steps open the
            // same path.
            System.IO.File.Delete(userAppDataPath + @"\Working Data\Swept Sine Test - Inputs.wav");
            System.IO.File.Move(userAppDataPath + @"\Working Data\Swept Sine Test - Inputs - Latencies removed.wav", userAppDataPath + @"\Working Data\Swept Sine Test - Inputs.wav");

            // With extra latency measurement, each active input is compared with a generator
            // signal and its own delay is removed. Otherwise the latencies stored on the channels
            // are applied. Both branches finish by writing the Outputs and Inputs file.
            if (sweptSineTestSettings.MeasureAndRemoveExtraLatency)
            {
                if ((sweptSineTestSettings.MeasurementModeType == MeasurementModeTypes.FRF) || (sweptSineTestSettings.MeasurementModeType == MeasurementModeTypes.PhaseAssignedSpectra))
                {
                    OnFeedback("INFO", "Calculating and removing latency between inputs and their associated reference channel");
                    OnFeedback("INFO", "(or the first active output when no reference exists)...");
                }
                else
                {
                    OnFeedback("INFO", "Calculating and removing latency between inputs and the first active output...");
                }

                wav = new WaveFileReader(userAppDataPath + @"\Working Data\Swept Sine Test - Inputs.wav");
                sample = wav.ToSampleProvider();
                // One latency per active input, in active-input order. n is the position of the
                // next input to measure and advances only when an input channel is processed.
                int[] latencies = new int[activeInputs.Count];
                n = 0;

                // activeChannels lists outputs and inputs. Only input entries are measured; output
                // entries leave n unchanged.
                for (i = 0; i < activeChannels.Count; i++)
                {
                    //
                    //
                    // CASE: The active channel has a reference.
                    // -----------------------------------------
                    //
                    //

                    if (crossChannels != null)
                    {
                        // A cross-channel entry whose response id equals this channel's id
                        // supplies a reference. Without one, the first active output is used, in
                        // the else branch below.
                        if (crossChannels.Find(f => f.RespId == activeChannels[i].Id) != null)
                        {
                            // The response and reference names are mapped back to their
                            // ActiveChannel entries to learn whether each one is an input or an
                            // output.
                            string response = crossChannels.Find(f => f.RespId == activeChannels[i].Id).RespChannelName;
                            string reference = crossChannels.Find(f => f.RespId == activeChannels[i].Id).RefChannelName;

                            ActiveChannel responseActiveChannel = activeChannels.Find(f => f.ChannelName == response);
                            ActiveChannel referenceActiveChannel = activeChannels.Find(f => f.ChannelName == reference);

                            //
                            //
                            // Response is input and reference is output.
                            // ==========================================
                            //
                            //

                            if ((responseActiveChannel.ChannelType == "input") && (referenceActiveChannel.ChannelType == "output"))
                            {
                                // An output's ChannelNumber is 1-based, so
                                // generators[ChannelNumber - 1] holds the reference's generator
                                // file.
                                WaveFileReader wav1 = new WaveFileReader(generators[referenceActiveChannel.ChannelNumber - 1].result);
                                ISampleProvider sample1 = wav1.ToSampleProvider();

                                // Only frames present in both files are considered, so neither
                                // read can run past the end of a file.
                                samples = Math.Min(wav.SampleCount, wav1.SampleCount);
                                // Recordings longer than the field seconds are cut to a window of
                                // that many seconds; shorter recordings are used whole.
                                if (samples / deviceCapabilities.SampleRate > seconds)
                                {
                                    // The input window holds all active inputs interleaved, while
                                    // the generator window is a single channel of the same frame
                                    // length.
                                    interleavedSamples = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                    interleavedSamplesGen = new float[seconds * (int)deviceCapabilities.SampleRate];
                                    // start is the frame where the last seconds of the generator
                                    // begin. Example: 480000 frames with seconds = 2 at 48000 Hz
                                    // gives start = 384000.
                                    long start = wav1.SampleCount - (long)(deviceCapabilities.SampleRate * seconds);
                                    long wavEnd = start;
                                    // For a rising sweep, the window is taken at the end of both
                                    // files; for a falling sweep, at the start. Either way it
                                    // covers the highest frequencies of the sweep. The direction
                                    // comes from the first active output, which matches every
                                    // other active sweep output after the consistency check.
                                    if (OutputChannels[activeOutputs.ElementAt(0).Key - 1].SweepSine.StartFrequency < OutputChannels[activeOutputs.ElementAt(0).Key - 1].SweepSine.EndFrequency)
                                    {
                                        wav.Position = 4 * activeInputs.Count * wavEnd;
                                        // The generator offset uses 4 bytes per frame, so the
                                        // generator file is read as mono float, while the input
                                        // offset counts all active inputs.
                                        wav1.Position = 4 * (long)start;
                                    }
                                    else
                                    {
                                        wav.Position = 0;
                                        wav1.Position = 0;
                                    }
                                }
                                else
                                {
                                    //
                                    //
                                    // BE CAREFUL, THE COMPUTATION BELOW CAN CAUSE PROBLEMS WHEN THE TEST DURATION IS VERY SHORT (< 5s)  OR WHEN THE LOW INPUT SIGNALS LEVELS (< 1uV)  OR WHEN THE SAMPLING FREQUENCY IS HIGH (96kHz OR MORE),
                                    //
                                    //

                                    if (samples % 2 != 0)
                                    {
                                        interleavedSamples = new float[activeInputs.Count * (samples - 1)];
                                        interleavedSamplesGen = new float[samples - 1];
                                    }
                                    else
                                    {
                                        interleavedSamples = new float[activeInputs.Count * samples];
                                        interleavedSamplesGen = new float[samples];
                                    }
                                    wav.Position = 0;
                                    wav1.Position = 0;
                                }

                                // Both reads start from the positions chosen above. The input read
                                // takes every active input for each frame of the window.
                                sample.Read(interleavedSamples, 0, interleavedSamples.Length);
                                sample1.Read(interleavedSamplesGen, 0, interleavedSamplesGen.Length);
                                wav1.Close();
                                wav1.Dispose();
                                wav1 = null;

                                // A receives the response column and B the generator samples. Both
                                // have the generator window length.
                                Vector<double> A = Vector<double>.Build.Dense(interleavedSamplesGen.Length);
                                Vector<double> B = Vector<double>.Build.Dense(interleavedSamplesGen.Length);
                                // Only samples of column n, the input being measured, are copied;
                                // row is the frame number within the window.
                                for (j = 0; j < interleavedSamples.Length; j++)
                                {
                                    int col = j % activeInputs.Count;
                                    int row = j / activeInputs.Count;
                                    if (col == n) A[row] = interleavedSamples[j];
                                }
                                for (j = 0; j < interleavedSamplesGen.Length; j++)
                                {
                                    B[j] = interleavedSamplesGen[j];
                                }

                                // Returns the delay of A relative to B in frames. It is stored at
                                // position n and cut from that input in the removal step.
                                latencies[n] = CalculateInputChannelLatency(A, B);

                                // Forces a collection after the large window arrays so their
                                // memory is reclaimed before the next input is measured.
                                GC.Collect();
                                OnFeedback("RESULT", "Latency for " + response + " / " + reference + " (samples): " + latencies[n].ToString());
                                // activeInputsString lists 1-based hardware channel numbers
                                // separated by commas, and entry n maps latency n to its channel.
                                // Example: "1, 3" with n = 1 gives channel 3, stored in
                                // InputChannels[2].
                                int inputChannel = int.Parse(activeInputsString.Split(',')[n].Trim());
                                // The measured value stays on the channel, and the branch without
                                // measurement reads it in later tests.
                                InputChannels[inputChannel - 1].Latency = latencies[n];
                                n++;
                            }

                            //
                            //
                            // Response is input (ISO Reference for PowerRatio) and reference is input.
                            // ========================================================================
                            //
                            //
                            // The trick here is to recursively find which reference is an output, so that instead of using the ISO Reference input for comparison (the last recorded one)
                            // we can use the full scan allowing us to find the correct latency before we estimate the ISO Reference value (when DenARef is calculated).
                            // So we have to render this search step according the ActiveChannels.List<>().
                            //

                            if ((responseActiveChannel.ChannelType == "input") && (referenceActiveChannel.ChannelType == "input"))
                            {
                                // RecursiveSearch follows references through crossChannels until
                                // it reaches an output. That output's generator then replaces the
                                // input reference, and the reference name printed below changes
                                // with it.
                                referenceActiveChannel = RecursiveSearch(activeChannels, crossChannels, reference);
                                reference = referenceActiveChannel.ChannelName;

                                // From here the steps match the input-to-output case, with the
                                // generator of the resolved output as the reference signal.
                                WaveFileReader wav1 = new WaveFileReader(generators[referenceActiveChannel.ChannelNumber - 1].result);
                                ISampleProvider sample1 = wav1.ToSampleProvider();

                                // Again only the overlap of the input file and the resolved
                                // generator file is used.
                                samples = Math.Min(wav.SampleCount, wav1.SampleCount);
                                if (samples / deviceCapabilities.SampleRate > seconds)
                                {
                                    interleavedSamples = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                    interleavedSamplesGen = new float[seconds * (int)deviceCapabilities.SampleRate];
                                    // Same window rule: start marks the final seconds of the
                                    // resolved generator, which hold the highest frequencies of a
                                    // rising sweep.
                                    long start = wav1.SampleCount - (long)(deviceCapabilities.SampleRate * seconds);
                                    long wavEnd = start;
                                    if (OutputChannels[activeOutputs.ElementAt(0).Key - 1].SweepSine.StartFrequency < OutputChannels[activeOutputs.ElementAt(0).Key - 1].SweepSine.EndFrequency)
                                    {
                                        // Rising sweeps read the end of both files; falling sweeps
                                        // rewind both to the start.
                                        wav.Position = 4 * activeInputs.Count * wavEnd;
                                        wav1.Position = 4 * (long)start;
                                    }
                                    else
                                    {
                                        wav.Position = 0;
                                        wav1.Position = 0;
                                    }
                                }
                                else
                                {
                                    //
                                    //
                                    // BE CAREFUL, THE COMPUTATION BELOW CAN CAUSE PROBLEMS WHEN THE TEST DURATION IS VERY SHORT (< 5s)  OR WHEN THE LOW INPUT SIGNALS LEVELS (< 1uV)  OR WHEN THE SAMPLING FREQUENCY IS HIGH (96kHz OR MORE),
                                    //
                                    //

                                    if (samples % 2 != 0)
                                    {
                                        // Same even-length rule: an odd trailing frame is dropped
                                        // from both windows.
                                        interleavedSamples = new float[activeInputs.Count * (samples - 1)];
                                        interleavedSamplesGen = new float[samples - 1];
                                    }
                                    else
                                    {
                                        interleavedSamples = new float[activeInputs.Count * samples];
                                        interleavedSamplesGen = new float[samples];
                                    }
                                    wav.Position = 0;
                                    wav1.Position = 0;
                                }

                                sample.Read(interleavedSamples, 0, interleavedSamples.Length);
                                sample1.Read(interleavedSamplesGen, 0, interleavedSamplesGen.Length);
                                wav1.Close();
                                wav1.Dispose();
                                wav1 = null;

                                Vector<double> A = Vector<double>.Build.Dense(interleavedSamplesGen.Length);
                                Vector<double> B = Vector<double>.Build.Dense(interleavedSamplesGen.Length);
                                // Column n is extracted from the interleaved window. For 2 inputs
                                // and n = 1, the samples at indexes 1, 3, 5 and so on are taken.
                                for (j = 0; j < interleavedSamples.Length; j++)
                                {
                                    int col = j % activeInputs.Count;
                                    int row = j / activeInputs.Count;
                                    if (col == n) A[row] = interleavedSamples[j];
                                }
                                for (j = 0; j < interleavedSamplesGen.Length; j++)
                                {
                                    B[j] = interleavedSamplesGen[j];
                                }

                                // The delay is stored at position n, the same position used when
                                // the latency is cut during removal.
                                latencies[n] = CalculateInputChannelLatency(A, B);

                                GC.Collect();
                                OnFeedback("RESULT", "Latency for " + response + " / " + reference + " (samples): " + latencies[n].ToString());
                                // Maps n back to a hardware channel through activeInputsString, as
                                // in the input-to-output case.
                                int inputChannel = int.Parse(activeInputsString.Split(',')[n].Trim());
                                InputChannels[inputChannel - 1].Latency = latencies[n];
                                n++;
                            }

                            //
                            //
                            // Response is output (ISO Response for PowerRatio) and reference is output.
                            // ========================================================================
                            //
                            //
                            // The trick here is to recursively find which response is an input, so that instead of using the ISO Response output for comparison (the last recorded one)
                            // --> no need to do this in this version.
                            //

                            if ((responseActiveChannel.ChannelType == "output") && (referenceActiveChannel.ChannelType == "output"))
                            {
                                //
                                // Do nothing.
                                //
                            }
                        }
                        else
                        {
                            // Take the first active output (ISO Reference for PowerRatio)

                            ActiveChannel channel = activeChannels[i];

                            // An input without a matching cross-channel entry is measured against
                            // generators[index], the first active output.
                            if (channel.ChannelType == "input")
                            {
                                WaveFileReader wav1 = new WaveFileReader(generators[index].result);
                                ISampleProvider sample1 = wav1.ToSampleProvider();

                                samples = Math.Min(wav.SampleCount, wav1.SampleCount);
                                // The same window rule applies. When the overlap exceeds seconds,
                                // only the last seconds of the first output's generator are used
                                // for a rising sweep.
                                if (samples / deviceCapabilities.SampleRate > seconds)
                                {
                                    interleavedSamples = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                    interleavedSamplesGen = new float[seconds * (int)deviceCapabilities.SampleRate];
                                    // Example: a 10 s generator at 44100 Hz with seconds = 3 gives
                                    // start = 441000 − 132300 = 308700.
                                    long start = wav1.SampleCount - (long)(deviceCapabilities.SampleRate * seconds);
                                    long wavEnd = start;
                                    if (OutputChannels[activeOutputs.ElementAt(0).Key - 1].SweepSine.StartFrequency < OutputChannels[activeOutputs.ElementAt(0).Key - 1].SweepSine.EndFrequency)
                                    {
                                        wav.Position = 4 * activeInputs.Count * wavEnd;
                                        wav1.Position = 4 * (long)start;
                                    }
                                    else
                                    {
                                        wav.Position = 0;
                                        wav1.Position = 0;
                                    }
                                }
                                else
                                {
                                    //
                                    //
                                    // BE CAREFUL, THE COMPUTATION BELOW CAN CAUSE PROBLEMS WHEN THE TEST DURATION IS VERY SHORT (< 5s)  OR WHEN THE LOW INPUT SIGNALS LEVELS (< 1uV)  OR WHEN THE SAMPLING FREQUENCY IS HIGH (96kHz OR MORE),
                                    //
                                    //

                                    if (samples % 2 != 0)
                                    {
                                        // An odd overlap is shortened by one frame so both vectors
                                        // passed on have an even length.
                                        interleavedSamples = new float[activeInputs.Count * (samples - 1)];
                                        interleavedSamplesGen = new float[samples - 1];
                                    }
                                    else
                                    {
                                        interleavedSamples = new float[activeInputs.Count * samples];
                                        interleavedSamplesGen = new float[samples];
                                    }
                                    wav.Position = 0;
                                    wav1.Position = 0;
                                }

                                sample.Read(interleavedSamples, 0, interleavedSamples.Length);
                                sample1.Read(interleavedSamplesGen, 0, interleavedSamplesGen.Length);
                                wav1.Close();
                                wav1.Dispose();
                                wav1 = null;

                                Vector<double> A = Vector<double>.Build.Dense(interleavedSamplesGen.Length);
                                Vector<double> B = Vector<double>.Build.Dense(interleavedSamplesGen.Length);
                                // With 4 inputs and n = 2, this loop copies samples 2, 6, 10 and
                                // so on into A.
                                for (j = 0; j < interleavedSamples.Length; j++)
                                {
                                    int col = j % activeInputs.Count;
                                    int row = j / activeInputs.Count;
                                    if (col == n) A[row] = interleavedSamples[j];
                                }
                                for (j = 0; j < interleavedSamplesGen.Length; j++)
                                {
                                    B[j] = interleavedSamplesGen[j];
                                }

                                // Latency of this input against the first active output's
                                // generator, kept at position n.
                                latencies[n] = CalculateInputChannelLatency(A, B);

                                GC.Collect();
                                // The output named in the message comes from activeOutputs, while
                                // the signal used comes from generators[index].
                                OnFeedback("RESULT", "Latency for " + channel.ChannelName + " / " + activeOutputs.ElementAt(0).Value + " (samples): " + latencies[n].ToString());
                                int inputChannel = int.Parse(activeInputsString.Split(',')[n].Trim());
                                InputChannels[inputChannel - 1].Latency = latencies[n];
                                n++;
                            }

                            // Output channels need no delay measurement; their samples come from
                            // the generator files.
                            if (channel.ChannelType == "output")
                            {
                                //
                                // Do nothing.
                                //
                            }
                        }
                    }

                    //
                    //
                    // CASE: No active channel has a reference.
                    // ----------------------------------------
                    //
                    //

                    else
                    {
                        // Take the first active output

                        ActiveChannel channel = activeChannels[i];

                        // When crossChannels is null, every active input is measured against the
                        // first active output.
                        if (channel.ChannelType == "input")
                        {
                            // Opens the generator of the first active output for this input's
                            // comparison. It is closed again right after reading.
                            WaveFileReader wav1 = new WaveFileReader(generators[index].result);
                            ISampleProvider sample1 = wav1.ToSampleProvider();

                            samples = Math.Min(wav.SampleCount, wav1.SampleCount);
                            if (samples / deviceCapabilities.SampleRate > seconds)
                            {
                                interleavedSamples = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                interleavedSamplesGen = new float[seconds * (int)deviceCapabilities.SampleRate];
                                // Example: 5 s at 96000 Hz (480000 frames) with seconds = 1 gives
                                // start = 384000, read from byte 4 × 384000 of the generator.
                                long start = wav1.SampleCount - (long)(deviceCapabilities.SampleRate * seconds);
                                long wavEnd = start;
                                if (OutputChannels[activeOutputs.ElementAt(0).Key - 1].SweepSine.StartFrequency < OutputChannels[activeOutputs.ElementAt(0).Key - 1].SweepSine.EndFrequency)
                                {
                                    wav.Position = 4 * activeInputs.Count * wavEnd;
                                    wav1.Position = 4 * (long)start;
                                }
                                else
                                {
                                    wav.Position = 0;
                                    wav1.Position = 0;
                                }
                            }
                            else
                            {
                                //
                                //
                                // BE CAREFUL, THE COMPUTATION BELOW CAN CAUSE PROBLEMS WHEN THE TEST DURATION IS VERY SHORT (< 5s)  OR WHEN THE LOW INPUT SIGNALS LEVELS (< 1uV)  OR WHEN THE SAMPLING FREQUENCY IS HIGH (96kHz OR MORE),
                                //
                                //

                                if (samples % 2 != 0)
                                {
                                    // An odd overlap, say 44101 frames, is trimmed to 44100.
                                    interleavedSamples = new float[activeInputs.Count * (samples - 1)];
                                    interleavedSamplesGen = new float[samples - 1];
                                }
                                else
                                {
                                    interleavedSamples = new float[activeInputs.Count * samples];
                                    interleavedSamplesGen = new float[samples];
                                }
                                wav.Position = 0;
                                wav1.Position = 0;
                            }

                            sample.Read(interleavedSamples, 0, interleavedSamples.Length);
                            sample1.Read(interleavedSamplesGen, 0, interleavedSamplesGen.Length);
                            wav1.Close();
                            wav1.Dispose();
                            wav1 = null;

                            Vector<double> A = Vector<double>.Build.Dense(interleavedSamplesGen.Length);
                            Vector<double> B = Vector<double>.Build.Dense(interleavedSamplesGen.Length);
                            // Picks input column n out of the interleaved window, one value per
                            // frame.
                            for (j = 0; j < interleavedSamples.Length; j++)
                            {
                                int col = j % activeInputs.Count;
                                int row = j / activeInputs.Count;
                                if (col == n) A[row] = interleavedSamples[j];
                            }
                            for (j = 0; j < interleavedSamplesGen.Length; j++)
                            {
                                B[j] = interleavedSamplesGen[j];
                            }

                            // The delay in frames for input n, applied in the removal step below.
                            latencies[n] = CalculateInputChannelLatency(A, B);

                            GC.Collect();
                            OnFeedback("RESULT", "Latency for " + channel.ChannelName + " / " + activeOutputs.ElementAt(0).Value + " (samples): " + latencies[n].ToString());
                            // Stores the latency on the hardware channel listed at position n of
                            // activeInputsString.
                            int inputChannel = int.Parse(activeInputsString.Split(',')[n].Trim());
                            InputChannels[inputChannel - 1].Latency = latencies[n];
                            n++;
                        }

                        if (channel.ChannelType == "output")
                        {
                            //
                            // Do nothing.
                            //
                        }
                    }
                }

                // The reader shared by all measurements is closed only after the loop over
                // activeChannels ends.
                wav.Close();
                wav.Dispose();
                wav = null;

                //
                //
                // Latency removal
                // ===============
                //
                //

                wav = new WaveFileReader(userAppDataPath + @"\Working Data\Swept Sine Test - Inputs.wav");
                // Removal step: the latency-free inputs file is read whole, and each input column
                // is shifted by its own latency.
                sample = wav.ToSampleProvider();
                int nChanSamples = (int)wav.SampleCount;
                interleavedSamples = new float[activeInputs.Count * nChanSamples];
                sample.Read(interleavedSamples, 0, interleavedSamples.Length);
                wav.Close();
                wav.Dispose();
                wav = null;

                // De-interleaves into a frames × inputs matrix, using the same row and column rule
                // as the settling step.
                Matrix<double> M = Matrix<double>.Build.Dense(nChanSamples, activeInputs.Count);
                for (i = 0; i < interleavedSamples.Length; i++)
                {
                    int col = i % activeInputs.Count;
                    int row = i / activeInputs.Count;
                    M[row, col] = interleavedSamples[i];
                }
                Vector<double>[] measurements = new Vector<double>[activeInputs.Count];
                for (j = 0; j < activeInputs.Count; j++)
                {
                    // Column j drops its first latencies[j] frames. Example: latencies 120 and 95
                    // on 100000 frames leave 99880 and 99905 frames.
                    measurements[j] = Vector<double>.Build.Dense(nChanSamples - latencies[j]);
                    M.Column(j).CopySubVectorTo(measurements[j], latencies[j], 0, nChanSamples - latencies[j]);
                }
                // The shortest column sets the common length, 99880 in that example, so every
                // frame written has a value for every input.
                samples = measurements[0].Count;
                for (i = 1; i < activeInputs.Count; i++)
                {
                    samples = Math.Min(samples, measurements[i].Count);
                }

                // Arrays are sized by OutputChannels so that index i matches generators[i];
                // entries without a generator file stay null.
                WaveFileReader[] waveProvider = new WaveFileReader[OutputChannels.Count];
                ISampleProvider[] sampleProvider = new ISampleProvider[OutputChannels.Count];

                OnFeedback("INFO", "Concatenating inputs & outputs in the same file...");
                for (i = 0; i < generators.Length; i++)
                {
                    if (generators[i].result != "")
                    {
                        waveProvider[i] = new WaveFileReader(generators[i].result);
                        sampleProvider[i] = waveProvider[i].ToSampleProvider();
                        // Each generator length also caps the frame count, so no output column
                        // runs past the end of its file.
                        samples = Math.Min(samples, waveProvider[i].SampleCount);
                        // Rewinds each generator to its first data frame before the merge.
                        waveProvider[i].Position = 0;
                    }
                }

                // The merged file has activeChannels.Count channels. Each frame holds one sample
                // per output with a generator file, in OutputChannels order, followed by each
                // active input. That count must equal the outputs with files plus the active
                // inputs.
                WaveFormat waveFormatAcqGen = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeChannels.Count);
                WaveFileWriter writerWavAcqGen = new WaveFileWriter(userAppDataPath + @"\Working Data\Swept Sine Test - Concatenation.wav", waveFormatAcqGen);

                interleavedSamplesGen = new float[1];
                for (i = 0; i < samples; i++)
                {
                    for (j = 0; j < generators.Length; j++)
                    {
                        if (generators[j].result != "")
                        {
                            // One sample is read per output for each frame, which walks a mono
                            // generator file in step with the frame loop.
                            sampleProvider[j].Read(interleavedSamplesGen, 0, 1);
                            // Generator samples are normalised. VMax turns them into volts and
                            // Sensitivity into the output's physical unit. Example: 0.5 × 2 V × 10
                            // units/V = 10.
                            writerWavAcqGen.WriteSample(interleavedSamplesGen[0] * (float)(OutputChannels[j].VMax * OutputChannels[j].Sensitivity));
                        }
                    }
                    for (j = 0; j < activeInputs.Count; j++)
                    {
                        // Inputs are written as they are after the latency shift, with no scaling.
                        writerWavAcqGen.WriteSample((float)measurements[j][i]);
                    }
                }
                writerWavAcqGen.Close();
                writerWavAcqGen.Dispose();
                writerWavAcqGen = null;
                // Closes the generator readers opened for the merge. Entries without a file were
                // never opened and are skipped.
                for (i = 0; i < generators.Length; i++)
                {
                    if (generators[i].result != "")
                    {
                        waveProvider[i].Close();
                        waveProvider[i].Dispose();
                        waveProvider[i] = null;
                    }
                }
                waveProvider = null;

                // The inputs file and any previous merged file are deleted, then the new merge is
                // renamed to Swept Sine Test - Outputs and Inputs.wav, which the analysis opens
                // next. File.Delete does nothing when the file does not exist.
                System.IO.File.Delete(userAppDataPath + @"\Working Data\Swept Sine Test - Inputs.wav");
                System.IO.File.Delete(userAppDataPath + @"\Working Data\Swept Sine Test - Outputs and Inputs.wav");
                System.IO.File.Move(userAppDataPath + @"\Working Data\Swept Sine Test - Concatenation.wav", userAppDataPath + @"\Working Data\Swept Sine Test - Outputs and Inputs.wav");
            }
            else
            {
                //
                //
                // No latency removal case
                // =======================
                //
                //

                OnFeedback("INFO", "Reading and removing latency from inputs...");

                // Without measurement, each input's stored Latency is applied, looked up through
                // the channel numbers listed in activeInputsString.
                int[] latencies = new int[activeInputs.Count];
                for (i = 0; i < activeInputs.Count; i++)
                {
                    int channel = int.Parse(activeInputsString.Split(',')[i].Trim());
                    latencies[i] = InputChannels[channel - 1].Latency;
                }

                wav = new WaveFileReader(userAppDataPath + @"\Working Data\Swept Sine Test - Inputs.wav");
                sample = wav.ToSampleProvider();
                // Same shift-and-trim as the measured branch. A stored Latency of 0 keeps the
                // whole column.
                int nChanSamples = (int)wav.SampleCount;
                interleavedSamples = new float[activeInputs.Count * nChanSamples];
                sample.Read(interleavedSamples, 0, interleavedSamples.Length);
                wav.Close();
                wav.Dispose();
                wav = null;

                Matrix<double> M = Matrix<double>.Build.Dense(nChanSamples, activeInputs.Count);
                for (i = 0; i < interleavedSamples.Length; i++)
                {
                    int col = i % activeInputs.Count;
                    int row = i / activeInputs.Count;
                    M[row, col] = interleavedSamples[i];
                }
                Vector<double>[] measurements = new Vector<double>[activeInputs.Count];
                for (i = 0; i < activeInputs.Count; i++)
                {
                    // Column i loses its stored latency from the start; a latency of 50 frames on
                    // 100000 leaves 99950.
                    measurements[i] = Vector<double>.Build.Dense(nChanSamples - latencies[i]);
                    M.Column(i).CopySubVectorTo(measurements[i], latencies[i], 0, nChanSamples - latencies[i]);
                }
                // The shortest shifted column sets the merged length, as in the measured branch.
                samples = measurements[0].Count;
                for (i = 1; i < activeInputs.Count; i++)
                {
                    samples = Math.Min(samples, measurements[i].Count);
                }

                WaveFileReader[] waveProvider = new WaveFileReader[OutputChannels.Count];
                ISampleProvider[] sampleProvider = new ISampleProvider[OutputChannels.Count];

                OnFeedback("INFO", "Concatenating inputs & outputs in the same file...");
                for (i = 0; i < generators.Length; i++)
                {
                    if (generators[i].result != "")
                    {
                        waveProvider[i] = new WaveFileReader(generators[i].result);
                        sampleProvider[i] = waveProvider[i].ToSampleProvider();
                        // Generator lengths cap the merged length here too.
                        samples = Math.Min(samples, waveProvider[i].SampleCount);
                    }
                }
                // Rewinding happens in a separate pass here, with the same effect as rewinding
                // inside the opening loop.
                for (i = 0; i < generators.Length; i++)
                {
                    if (generators[i].result != "")
                    {
                        waveProvider[i].Position = 0;
                    }
                }

                WaveFormat waveFormatAcqGen = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeChannels.Count);
                WaveFileWriter writerWavAcqGen = new WaveFileWriter(userAppDataPath + @"\Working Data\Swept Sine Test - Concatenation.wav", waveFormatAcqGen);

                interleavedSamplesGen = new float[1];
                for (i = 0; i < samples; i++)
                {
                    for (j = 0; j < generators.Length; j++)
                    {
                        if (generators[j].result != "")
                        {
                            sampleProvider[j].Read(interleavedSamplesGen, 0, 1);
                            // Same scaling as the measured branch: normalised sample × VMax ×
                            // Sensitivity.
                            writerWavAcqGen.WriteSample(interleavedSamplesGen[0] * (float)(OutputChannels[j].VMax * OutputChannels[j].Sensitivity));
                        }
                    }
                    for (j = 0; j < activeInputs.Count; j++)
                    {
                        writerWavAcqGen.WriteSample((float)measurements[j][i]);
                    }
                }
                writerWavAcqGen.Close();
                writerWavAcqGen.Dispose();
                writerWavAcqGen = null;
                for (i = 0; i < generators.Length; i++)
                {
                    if (generators[i].result != "")
                    {
                        waveProvider[i].Close();
                        waveProvider[i].Dispose();
                        waveProvider[i] = null;
                    }
                }

                // Replaces any earlier merged file with the new one under the fixed name the
                // analysis reads.
                System.IO.File.Delete(userAppDataPath + @"\Working Data\Swept Sine Test - Inputs.wav");
                System.IO.File.Delete(userAppDataPath + @"\Working Data\Swept Sine Test - Outputs and Inputs.wav");
                System.IO.File.Move(userAppDataPath + @"\Working Data\Swept Sine Test - Concatenation.wav", userAppDataPath + @"\Working Data\Swept Sine Test - Outputs and Inputs.wav");
            }

            // The merged file is reopened. samples is now its frame count and sets the averaging
            // time of every mode. The reader and its sample provider are shared by the block loops
            // below.
            wav = new WaveFileReader(userAppDataPath + @"\Working Data\Swept Sine Test - Outputs and Inputs.wav");
            sample = wav.ToSampleProvider();
            samples = wav.SampleCount;


            //
            //
            // POST-PROCESSING
            // ===============
            //
            //

            string respName = "";
            string respUnit = "";
            string refName = "";
            string refUnit = "";

            // Each mode configures and saves its analysis settings, processes the merged file
            // block by block, converts units where asked, raises OnTestResultsAvailable and writes
            // result files. The FFT modes also keep only bins inside the sweep range.
            switch (sweptSineTestSettings.MeasurementModeType)
            {
                //
                //
                // SWEPT SINE SPECTRA
                // ==================
                //
                //
                case MeasurementModeTypes.Spectra:
                    OnFeedback("PROCESS", "Calculating Spectra...");
                    // The FFT settings are overwritten: the sampling rate comes from the device,
                    // and the averaging time from the merged frame count. Example: 480000 frames
                    // at 48000 Hz give 10 s.
                    sweptSineTestSettings.AnalysisFFTSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
                    sweptSineTestSettings.AnalysisFFTSettings.AveragingTime = (double)samples / (double)sweptSineTestSettings.AnalysisFFTSettings.SamplingFrequency;
                    // Spectra mode computes autospectra only. Every cross quantity is switched
                    // off, and the reference lists are cleared.
                    sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum = false;
                    sweptSineTestSettings.AnalysisFFTSettings.CalcPhaseAssignedSpectrum = false;
                    sweptSineTestSettings.AnalysisFFTSettings.CalcFRF = false;
                    sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence = false;
                    sweptSineTestSettings.AnalysisFFTSettings.CalcPrincipalForce = false;
                    sweptSineTestSettings.AnalysisFFTSettings.ReferenceSignalsIndexes = null;
                    sweptSineTestSettings.AnalysisFFTSettings.RespRefCouples = null;
                    // The settings, including these overrides, are saved to Swept Sine Test
                    // Settings.xml in the user data folder before processing.
                    settingsXSerializer = new XmlSerializer(typeof(SweptSineTestSettings));
                    using (StreamWriter file = new StreamWriter(userAppDataPath + @"\Swept Sine Test Settings.xml", false))
                    {
                        settingsXSerializer.Serialize(file, sweptSineTestSettings);
                    }
                    // One processor handles all merged channels, and totalAverages takes its
                    // average count.
                    sweptsineFFTProcessing = new MultiSIMOFFTProcessing(sweptSineTestSettings.AnalysisFFTSettings, activeChannels.Count);
                    totalAverages = sweptsineFFTProcessing.Settings.Averages;
                    // The results handler is attached only while blocks are processed. Removing it
                    // with a new delegate works because delegates compare equal by target and
                    // method.
                    sweptsineFFTProcessing.ResultsUpdated += new MultiSIMOFFTProcessing.ResultsUpdatedEventHandler(SweptsineFFTProcessing_ResultsUpdated);
                    // signalWeightedMat is declared in this case. A switch block is one scope, so
                    // the later modes assign it again instead of declaring it.
                    Matrix<double> signalWeightedMat = Matrix<double>.Build.Dense(sweptSineTestSettings.AnalysisFFTSettings.BlockSize, activeChannels.Count);
                    // Averages are numbered from 1. Overlaping.Calculate_Offset turns the average
                    // number, block size and overlap into the first frame of that block.
                    for (i = 1; i <= sweptSineTestSettings.AnalysisFFTSettings.Averages; i++)
                    {
                        int startSample = Overlaping.Calculate_Offset(i, sweptSineTestSettings.AnalysisFFTSettings.BlockSize, sweptSineTestSettings.AnalysisFFTSettings.Overlap);
                        interleavedSamples = new float[activeChannels.Count * sweptSineTestSettings.AnalysisFFTSettings.BlockSize];
                        // Byte position of the block: 4 bytes × channels × start frame. With 3
                        // channels and start frame 1024, that is byte 12288.
                        wav.Position = 4 * activeChannels.Count * startSample;
                        sample.Read(interleavedSamples, 0, activeChannels.Count * sweptSineTestSettings.AnalysisFFTSettings.BlockSize);
                        // De-interleaves the block into the BlockSize × channels matrix that
                        // Processing receives.
                        for (k = 0; k < activeChannels.Count * sweptSineTestSettings.AnalysisFFTSettings.BlockSize; k++)
                        {
                            int col = k % activeChannels.Count;
                            int row = k / activeChannels.Count;
                            signalWeightedMat[row, col] = interleavedSamples[k];
                        }
                        sweptsineFFTProcessing.Processing(signalWeightedMat);
                        // Reports each block's partial results together with its start time in
                        // seconds. Arguments that have no meaning in this mode are passed as null.
                        OnMultiSIMOFFTProcessingResultsUpdated(i, sweptSineTestSettings.AnalysisFFTSettings.Averages, (double)startSample / deviceCapabilities.SampleRate, 0, sweptsineFFTProcessing.TimeAxis.ToArray(), sweptsineFFTProcessing.FrequencyAxis.ToArray(), sweptsineFFTProcessing.TimeBlock.ToArray(), sweptsineFFTProcessing.AutoSpectrum.ToArray(), null, null, null, null, null);
                    }
                    sweptsineFFTProcessing.ResultsUpdated -= new MultiSIMOFFTProcessing.ResultsUpdatedEventHandler(SweptsineFFTProcessing_ResultsUpdated);

                    wav.Close();
                    wav.Dispose();
                    wav = null;

                    // Keeps only bins between the sweep's lower and upper frequency, both
                    // included, in either sweep direction. Example: a 20 to 2000 Hz sweep keeps
                    // bins with 20 Hz ≤ f ≤ 2000 Hz, and a 2000 to 20 Hz sweep keeps the same
                    // bins.
                    List<double> frequencyDoubleList_1 = new List<double>();
                    if (OutputChannels[index].SweepSine.StartFrequency < OutputChannels[index].SweepSine.EndFrequency)
                    {
                        for (i = 0; i < sweptsineFFTProcessing.FrequencyAxis.Count; i++)
                        {
                            if ((sweptsineFFTProcessing.FrequencyAxis[i] >= OutputChannels[index].SweepSine.StartFrequency) && (sweptsineFFTProcessing.FrequencyAxis[i] <= OutputChannels[index].SweepSine.EndFrequency))
                            {
                                frequencyDoubleList_1.Add(sweptsineFFTProcessing.FrequencyAxis[i]);
                            }
                        }
                    }
                    else
                    {
                        for (i = 0; i < sweptsineFFTProcessing.FrequencyAxis.Count; i++)
                        {
                            if ((sweptsineFFTProcessing.FrequencyAxis[i] >= OutputChannels[index].SweepSine.EndFrequency) && (sweptsineFFTProcessing.FrequencyAxis[i] <= OutputChannels[index].SweepSine.StartFrequency))
                            {
                                frequencyDoubleList_1.Add(sweptsineFFTProcessing.FrequencyAxis[i]);
                            }
                        }
                    }
                    // One entry per merged channel, filled in the merged file's order: active
                    // sweep outputs first, then active inputs.
                    AutoSpectrumData[] autoSpectrumDataArray = new AutoSpectrumData[activeChannels.Count];

                    n = 0;
                    for (i = 0; i < OutputChannels.Count; i++)
                    {
                        // After the deactivation at the start, every active output is a sweep
                        // output, so this test reduces to IsActive.
                        if (OutputChannels[i].IsActive && (OutputChannels[i].SignalType == GeneratorSignalType.Sweep))
                        {
                            autoSpectrumDataArray[n] = new AutoSpectrumData(OutputChannels[i].Name, frequencyDoubleList_1.ToArray());
                            autoSpectrumDataArray[n].Comment1 = "Swept Sine Test";
                            // The unit label drops "/V", turns ² into ^2 and is bracketed when it
                            // contains a slash. Example: m/s²/V becomes (m/s^2), giving the
                            // Comment2 Autospectrum - Power [(m/s^2)^2].
                            respUnit = OutputChannels[i].SensitivityUnit.Replace("/V", "");
                            respUnit = respUnit.Replace("²", "^2");
                            if (respUnit.Contains("/") && !respUnit.StartsWith("(") && !respUnit.EndsWith(")"))
                            {
                                respUnit = "(" + respUnit + ")";
                            }
                            autoSpectrumDataArray[n].Comment2 = "Autospectrum - Power [" + respUnit + "^2]";
                            n++;
                        }
                    }
                    for (i = 0; i < InputChannels.Count; i++)
                    {
                        if (InputChannels[i].IsActive)
                        {
                            autoSpectrumDataArray[n] = new AutoSpectrumData(InputChannels[i].Name, frequencyDoubleList_1.ToArray());
                            autoSpectrumDataArray[n].Comment1 = "Swept Sine Test";
                            // Input units drop the "mV/" prefix instead: mV/m/s² becomes (m/s^2),
                            // and mV/Pa becomes Pa with no brackets.
                            respUnit = InputChannels[i].SensitivityUnit.Replace("mV/", "");
                            respUnit = respUnit.Replace("²", "^2");
                            if (respUnit.Contains("/") && !respUnit.StartsWith("(") && !respUnit.EndsWith(")"))
                            {
                                respUnit = "(" + respUnit + ")";
                            }
                            autoSpectrumDataArray[n].Comment2 = "Autospectrum - Power [" + respUnit + "^2]";
                            n++;
                        }
                    }
                    // Second pass over the bins. z counts kept bins and indexes Amplitude, while i
                    // indexes the processor's full frequency axis.
                    if (OutputChannels[index].SweepSine.StartFrequency < OutputChannels[index].SweepSine.EndFrequency)
                    {
                        int z = 0;
                        for (i = 0; i < sweptsineFFTProcessing.FrequencyAxis.Count; i++)
                        {
                            if ((sweptsineFFTProcessing.FrequencyAxis[i] >= OutputChannels[index].SweepSine.StartFrequency) && (sweptsineFFTProcessing.FrequencyAxis[i] <= OutputChannels[index].SweepSine.EndFrequency))
                            {
                                // Angular frequency of the bin. Integration and differentiation
                                // scale a power spectrum by ω² per step, because power is squared
                                // amplitude.
                                double omega = 2 * Math.PI * sweptsineFFTProcessing.FrequencyAxis[i];
                                for (j = 0; j < activeChannels.Count; j++)
                                {
                                    // IntegrateDifferentiate selects the change: -2 and -1
                                    // integrate, 1 and 2 differentiate, and 0 copies. Only the
                                    // labels m, (m/s) and (m/s^2) are converted; other units are
                                    // copied. A value outside -2..2 leaves the bin as created.
                                    switch (applicationSettings.IntegrateDifferentiate)
                                    {
                                        // -2 converts acceleration to displacement only.
                                        // Displacement and velocity spectra are copied unchanged.
                                        case -2:
                                            if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [m^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s^2)^2]"))
                                            {
                                                // Divides by ω⁴. Example: at 10 Hz, ω ≈ 62.83 and ω⁴
                                                // ≈ 1.56e7, so 1 (m/s^2)^2 becomes about 6.4e-8 m^2.
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i] * (1 / Math.Pow(omega, 4));
                                                // The label changes only at the last kept bin, so
                                                // the Equals tests on earlier bins still see the
                                                // original unit. Changing it sooner would send the
                                                // remaining bins into the m^2 branch unscaled.
                                                if (z == (frequencyDoubleList_1.Count - 1)) autoSpectrumDataArray[j].Comment2 = "Autospectrum - Power [m^2]";
                                            }
                                            else
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            break;
                                        // -1 steps down once: velocity becomes displacement and
                                        // acceleration becomes velocity, each divided by ω².
                                        case -1:
                                            if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [m^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i] * (1 / Math.Pow(omega, 2));
                                                if (z == (frequencyDoubleList_1.Count - 1)) autoSpectrumDataArray[j].Comment2 = "Autospectrum - Power [m^2]";
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s^2)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i] * (1 / Math.Pow(omega, 2));
                                                // Renamed after the last bin for the same reason as
                                                // above; here acceleration becomes velocity.
                                                if (z == (frequencyDoubleList_1.Count - 1)) autoSpectrumDataArray[j].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                            }
                                            else
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            break;
                                        case 0:
                                            autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            break;
                                        // 1 steps up once: displacement becomes velocity and
                                        // velocity becomes acceleration, each multiplied by ω².
                                        // Acceleration is kept.
                                        case 1:
                                            if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [m^2]"))
                                            {
                                                // Example: at 100 Hz, ω² ≈ 3.95e5, so 1e-10 m^2
                                                // becomes about 3.95e-5 (m/s)^2.
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i] * Math.Pow(omega, 2);
                                                if (z == (frequencyDoubleList_1.Count - 1)) autoSpectrumDataArray[j].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i] * Math.Pow(omega, 2);
                                                if (z == (frequencyDoubleList_1.Count - 1)) autoSpectrumDataArray[j].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s^2)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            else
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            break;
                                        // 2 converts displacement to acceleration by multiplying
                                        // by ω⁴. Velocity and acceleration are copied.
                                        case 2:
                                            if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [m^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i] * Math.Pow(omega, 4);
                                                if (z == (frequencyDoubleList_1.Count - 1)) autoSpectrumDataArray[j].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s^2)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            else
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            break;
                                    }
                                }
                                z++;
                            }
                        }
                    }
                    else
                    {
                        // Falling sweep: the processing is identical, with the bounds swapped so
                        // the same bins are kept.
                        int z = 0;
                        for (i = 0; i < sweptsineFFTProcessing.FrequencyAxis.Count; i++)
                        {
                            if ((sweptsineFFTProcessing.FrequencyAxis[i] >= OutputChannels[index].SweepSine.EndFrequency) && (sweptsineFFTProcessing.FrequencyAxis[i] <= OutputChannels[index].SweepSine.StartFrequency))
                            {
                                double omega = 2 * Math.PI * sweptsineFFTProcessing.FrequencyAxis[i];
                                for (j = 0; j < activeChannels.Count; j++)
                                {
                                    switch (applicationSettings.IntegrateDifferentiate)
                                    {
                                        case -2:
                                            if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [m^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s^2)^2]"))
                                            {
                                                // Same ω⁴ division. At 1 Hz, ω⁴ ≈ 1559, so the value
                                                // shrinks by that factor.
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i] * (1 / Math.Pow(omega, 4));
                                                if (z == (frequencyDoubleList_1.Count - 1)) autoSpectrumDataArray[j].Comment2 = "Autospectrum - Power [m^2]";
                                            }
                                            else
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            break;
                                        case -1:
                                            if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [m^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i] * (1 / Math.Pow(omega, 2));
                                                if (z == (frequencyDoubleList_1.Count - 1)) autoSpectrumDataArray[j].Comment2 = "Autospectrum - Power [m^2]";
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s^2)^2]"))
                                            {
                                                // At 10 Hz this divides by about 3948, the value of
                                                // ω² there.
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i] * (1 / Math.Pow(omega, 2));
                                                if (z == (frequencyDoubleList_1.Count - 1)) autoSpectrumDataArray[j].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                            }
                                            else
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            break;
                                        case 0:
                                            autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            break;
                                        case 1:
                                            if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [m^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i] * Math.Pow(omega, 2);
                                                if (z == (frequencyDoubleList_1.Count - 1)) autoSpectrumDataArray[j].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i] * Math.Pow(omega, 2);
                                                // Acceleration label assigned after the last kept
                                                // bin, once every bin has been scaled from velocity.
                                                if (z == (frequencyDoubleList_1.Count - 1)) autoSpectrumDataArray[j].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s^2)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            else
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            break;
                                        case 2:
                                            if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [m^2]"))
                                            {
                                                // Multiplies by ω⁴. At 1 Hz that factor is about
                                                // 1559, so 1 m^2 becomes about 1559 (m/s^2)^2.
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i] * Math.Pow(omega, 4);
                                                if (z == (frequencyDoubleList_1.Count - 1)) autoSpectrumDataArray[j].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s^2)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            else
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            break;
                                    }
                                }
                                z++;
                            }
                        }
                    }
                    // Packs the amplitudes as [frequency, channel] for OnTestResultsAvailable,
                    // whose second slot takes autospectra. The other slots are null in this mode.
                    double[,] autoSpectrumData = new double[frequencyDoubleList_1.Count, autoSpectrumDataArray.Length];
                    for (j = 0; j < autoSpectrumDataArray.Length; j++)
                    {
                        for (i = 0; i < frequencyDoubleList_1.Count; i++)
                        {
                            autoSpectrumData[i, j] = autoSpectrumDataArray[j].Amplitude[i];
                        }
                    }
                    OnTestResultsAvailable(frequencyDoubleList_1.ToArray(), autoSpectrumData, null, null, null, null);

                    // Result files go to the configured data folder, which is created if needed.
                    dataFolder = applicationSettings.DataFolder;
                    if (!Directory.Exists(dataFolder)) Directory.CreateDirectory(dataFolder);
                    // dateTime is captured once so the CSV and MATLAB names share one timestamp;
                    // the XML name below reads the clock again.
                    DateTime dateTime = DateTime.Now;
                    switch (sweptSineTestSettings.ResultFileFormatType)
                    {
                        case ResultFileFormatTypes.XML:
                            settingsXSerializer = new XmlSerializer(typeof(AutoSpectrumData[]));
                            // XML result name: Swept Sine Test - date - time - Filename -
                            // Results.xml, holding the whole AutoSpectrumData array.
                            using (StreamWriter file = new StreamWriter(dataFolder + "\\Swept Sine Test - " + System.DateTime.Now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Results.xml", false))
                            {
                                settingsXSerializer.Serialize(file, autoSpectrumDataArray);
                            }
                            break;
                        case ResultFileFormatTypes.CSV:
                            //
                            // Taking the RESULT file name - CSV - Begin
                            // ==========================================
                            //
                            StreamWriter writerResponse;
                            string respBuff = "";
                            string respStr = "";
                            // CSV layout: rows Name, Comment1 and Comment2, a blank row, then a
                            // header with Frequency [Hz] and one Amplitude column per channel,
                            // then one row per kept bin.
                            writerResponse = new StreamWriter(dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Spectra.csv");
                            respStr = "Name";
                            for (i = 0; i < autoSpectrumDataArray.Length; i++)
                            {
                                respStr += "," + autoSpectrumDataArray[i].Name;
                            }
                            writerResponse.WriteLine(respStr);
                            respStr = "Comment1";
                            for (i = 0; i < autoSpectrumDataArray.Length; i++)
                            {
                                respStr += "," + autoSpectrumDataArray[i].Comment1;
                            }
                            writerResponse.WriteLine(respStr);
                            respStr = "Comment2";
                            for (i = 0; i < autoSpectrumDataArray.Length; i++)
                            {
                                respStr += "," + autoSpectrumDataArray[i].Comment2;
                            }
                            writerResponse.WriteLine(respStr);
                            writerResponse.WriteLine();
                            respStr = "Frequency [Hz]";
                            for (i = 0; i < autoSpectrumDataArray.Length; i++)
                            {
                                // The unit in each column header is cut from Comment2:
                                // Autospectrum - Power [m^2] gives m^2, so converted labels carry
                                // through.
                                respBuff = autoSpectrumDataArray[i].Comment2.Replace("Autospectrum - Power [", "").Replace("]", "");
                                respStr += ",Amplitude [" + respBuff + "]";
                            }
                            writerResponse.WriteLine(respStr);
                            for (i = 0; i < frequencyDoubleList_1.Count; i++)
                            {
                                respStr = frequencyDoubleList_1[i].ToString();
                                for (j = 0; j < autoSpectrumDataArray.Length; j++)
                                {
                                    respStr += "," + autoSpectrumDataArray[j].Amplitude[i].ToString();
                                }
                                writerResponse.WriteLine(respStr);
                            }
                            writerResponse.Flush();
                            writerResponse.Close();
                            writerResponse = null;
                            //
                            //
                            // Taking the RESULT file name - CSV - End
                            //
                            //
                            break;
                        case ResultFileFormatTypes.MATLAB:
                            // The first export passes false, and each later export to the same
                            // file passes true. The file therefore starts with frequency and then
                            // gains one data_ vector per channel, with spaces in names replaced by
                            // underscores.
                            Export.MatlabBinaryArray(frequencyDoubleList_1.ToArray(), "frequency", dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Spectra.mat", false);
                            for (j = 0; j < autoSpectrumDataArray.Length; j++)
                            {
                                Export.MatlabBinaryArray(autoSpectrumDataArray[j].Amplitude, "data_" + autoSpectrumDataArray[j].Name.Replace(" ", "_"), dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Spectra.mat", true);
                            }
                            break;
                    }
                    break;

                //
                //
                // SWEPT SINE PHASE ASSIGNED SPECTRA
                // =================================
                //
                //
                case MeasurementModeTypes.PhaseAssignedSpectra:
                    OnFeedback("PROCESS", "Calculating Phase Assigned Spectra...");
                    sweptSineTestSettings.AnalysisFFTSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
                    sweptSineTestSettings.AnalysisFFTSettings.AveragingTime = (double)samples / (double)sweptSineTestSettings.AnalysisFFTSettings.SamplingFrequency;
                    // Phase-assigned spectra need cross-spectra, so both are enabled. FRF,
                    // coherence and principal force are turned off.
                    sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum = true;
                    sweptSineTestSettings.AnalysisFFTSettings.CalcPhaseAssignedSpectrum = true;
                    sweptSineTestSettings.AnalysisFFTSettings.CalcFRF = false;
                    sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence = false;
                    sweptSineTestSettings.AnalysisFFTSettings.CalcPrincipalForce = false;
                    sweptSineTestSettings.AnalysisFFTSettings.ReferenceSignalsIndexes = null;
                    // Reference couples come from crossChannels as (response id, reference id)
                    // pairs in list order, so crossChannels must be set in this mode.
                    sweptSineTestSettings.AnalysisFFTSettings.RespRefCouples = new (int, int)[crossChannels.Count];
                    for (i = 0; i < crossChannels.Count; i++)
                    {
                        sweptSineTestSettings.AnalysisFFTSettings.RespRefCouples[i] = (crossChannels[i].RespId, crossChannels[i].RefId);
                    }
                    settingsXSerializer = new XmlSerializer(typeof(SweptSineTestSettings));
                    using (StreamWriter file = new StreamWriter(userAppDataPath + @"\Swept Sine Test Settings.xml", false))
                    {
                        settingsXSerializer.Serialize(file, sweptSineTestSettings);
                    }
                    sweptsineFFTProcessing = new MultiSIMOFFTProcessing(sweptSineTestSettings.AnalysisFFTSettings, activeChannels.Count);
                    totalAverages = sweptsineFFTProcessing.Settings.Averages;
                    sweptsineFFTProcessing.ResultsUpdated += new MultiSIMOFFTProcessing.ResultsUpdatedEventHandler(SweptsineFFTProcessing_ResultsUpdated);
                    // Reuses the matrix variable declared in the Spectra section, sized again for
                    // this mode's block size.
                    signalWeightedMat = Matrix<double>.Build.Dense(sweptSineTestSettings.AnalysisFFTSettings.BlockSize, activeChannels.Count);
                    for (i = 1; i <= sweptSineTestSettings.AnalysisFFTSettings.Averages; i++)
                    {
                        int startSample = Overlaping.Calculate_Offset(i, sweptSineTestSettings.AnalysisFFTSettings.BlockSize, sweptSineTestSettings.AnalysisFFTSettings.Overlap);
                        interleavedSamples = new float[activeChannels.Count * sweptSineTestSettings.AnalysisFFTSettings.BlockSize];
                        // Example: 2 channels and start frame 2048 give byte 16384.
                        wav.Position = 4 * activeChannels.Count * startSample;
                        sample.Read(interleavedSamples, 0, activeChannels.Count * sweptSineTestSettings.AnalysisFFTSettings.BlockSize);
                        for (k = 0; k < activeChannels.Count * sweptSineTestSettings.AnalysisFFTSettings.BlockSize; k++)
                        {
                            int col = k % activeChannels.Count;
                            int row = k / activeChannels.Count;
                            signalWeightedMat[row, col] = interleavedSamples[k];
                        }
                        sweptsineFFTProcessing.Processing(signalWeightedMat);
                        // The phase-assigned spectrum goes in its own argument slot. The cross and
                        // FRF slots stay null.
                        OnMultiSIMOFFTProcessingResultsUpdated(i, sweptSineTestSettings.AnalysisFFTSettings.Averages, (double)startSample / deviceCapabilities.SampleRate, 0, sweptsineFFTProcessing.TimeAxis.ToArray(), sweptsineFFTProcessing.FrequencyAxis.ToArray(), sweptsineFFTProcessing.TimeBlock.ToArray(), sweptsineFFTProcessing.AutoSpectrum.ToArray(), null, null, sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.ToArray(), null, null);
                    }
                    sweptsineFFTProcessing.ResultsUpdated -= new MultiSIMOFFTProcessing.ResultsUpdatedEventHandler(SweptsineFFTProcessing_ResultsUpdated);

                    wav.Close();
                    wav.Dispose();
                    wav = null;

                    // Same inclusive band selection as in Spectra mode, so bins outside the sweep
                    // are dropped.
                    List<double> frequencyList = new List<double>();
                    if (OutputChannels[index].SweepSine.StartFrequency < OutputChannels[index].SweepSine.EndFrequency)
                    {
                        for (i = 0; i < sweptsineFFTProcessing.FrequencyAxis.Count; i++)
                        {
                            if ((sweptsineFFTProcessing.FrequencyAxis[i] >= OutputChannels[index].SweepSine.StartFrequency) && (sweptsineFFTProcessing.FrequencyAxis[i] <= OutputChannels[index].SweepSine.EndFrequency))
                            {
                                frequencyList.Add(sweptsineFFTProcessing.FrequencyAxis[i]);
                            }
                        }
                    }
                    else
                    {
                        for (i = 0; i < sweptsineFFTProcessing.FrequencyAxis.Count; i++)
                        {
                            if ((sweptsineFFTProcessing.FrequencyAxis[i] >= OutputChannels[index].SweepSine.EndFrequency) && (sweptsineFFTProcessing.FrequencyAxis[i] <= OutputChannels[index].SweepSine.StartFrequency))
                            {
                                frequencyList.Add(sweptsineFFTProcessing.FrequencyAxis[i]);
                            }
                        }
                    }
                    // One entry per merged channel. Column n of ResponsePhaseAssignedSpectrum
                    // belongs to activeChannels[n].
                    PhaseAssignedSpectrumData[] phaseAssignedSpectrumDataArray = new PhaseAssignedSpectrumData[activeChannels.Count];

                    respName = "";
                    respUnit = "";
                    refName = "";
                    refUnit = "";

                    for (n = 0; n < activeChannels.Count; n++)
                    {
                        respName = activeChannels[n].ChannelName;
                        // A channel that appears as a response in crossChannels is named response
                        // - reference; other channels keep just their own name.
                        if (crossChannels.Find(f => f.RespChannelName == activeChannels[n].ChannelName) != null)
                        {
                            refName = crossChannels.Find(f => f.RespChannelName == activeChannels[n].ChannelName).RefChannelName;
                        }
                        else
                        {
                            refName = "";
                        }
                        // The response unit comes from the matching output (dropping /V) or input
                        // (dropping mV/). When neither matches, respUnit keeps the previous
                        // channel's value.
                        if (OutputChannels.Find(f => f.Name == respName) != null)
                        {
                            respUnit = OutputChannels.Find(f => f.Name == activeChannels[n].ChannelName).SensitivityUnit.Replace("/V", "");
                        }
                        if (InputChannels.Find(f => f.Name == respName) != null)
                        {
                            respUnit = InputChannels.Find(f => f.Name == activeChannels[n].ChannelName).SensitivityUnit.Replace("mV/", "");
                        }
                        // Only outputs supply refUnit here. The phase-assigned label uses the
                        // response unit alone.
                        if (OutputChannels.Find(f => f.Name == refName) != null)
                        {
                            refUnit = OutputChannels.Find(f => f.Name == refName).SensitivityUnit.Replace("/V", "");
                        }

                        if (refName == "")
                        {
                            phaseAssignedSpectrumDataArray[n] = new PhaseAssignedSpectrumData(respName, frequencyList.Count);
                        }
                        else
                        {
                            phaseAssignedSpectrumDataArray[n] = new PhaseAssignedSpectrumData(respName + " - " + refName, frequencyList.Count);
                        }
                        phaseAssignedSpectrumDataArray[n].Comment1 = "Swept Sine Test";
                        // Same bracketing rule as for autospectra: (m/s) and (m/s^2) get brackets,
                        // and m does not.
                        respUnit = respUnit.Replace("²", "^2");
                        if (respUnit.Contains("/") && !respUnit.StartsWith("(") && !respUnit.EndsWith(")"))
                        {
                            respUnit = "(" + respUnit + ")";
                        }
                        phaseAssignedSpectrumDataArray[n].Comment2 = "Phase Assigned Spectrum - Power [" + respUnit + "^2]";
                        phaseAssignedSpectrumDataArray[n].Frequencies = frequencyList.ToArray();

                        // The values are complex, so each unit step applies jω twice to this
                        // power-labelled quantity. Because (jω)² = −ω², one step flips the sign as
                        // well as scaling by ω². Two steps give (jω)⁴ = ω⁴, which is real and
                        // positive.
                        if (OutputChannels[index].SweepSine.StartFrequency < OutputChannels[index].SweepSine.EndFrequency)
                        {
                            int w = 0;
                            for (i = 0; i < sweptsineFFTProcessing.FrequencyAxis.Count; i++)
                            {
                                if ((sweptsineFFTProcessing.FrequencyAxis[i] >= OutputChannels[index].SweepSine.StartFrequency) && (sweptsineFFTProcessing.FrequencyAxis[i] <= OutputChannels[index].SweepSine.EndFrequency))
                                {
                                    double omega = 2 * Math.PI * sweptsineFFTProcessing.FrequencyAxis[i];
                                    // The IntegrateDifferentiate branches mirror the autospectrum
                                    // rules. For other values, the bin's real and imaginary parts
                                    // are left as created.
                                    switch (applicationSettings.IntegrateDifferentiate)
                                    {
                                        case -2:
                                            if (phaseAssignedSpectrumDataArray[n].Comment2.Equals("Phase Assigned Spectrum - Power [m^2]"))
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                            }
                                            else if (phaseAssignedSpectrumDataArray[n].Comment2.Equals("Phase Assigned Spectrum - Power [(m/s)^2]"))
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                            }
                                            else if (phaseAssignedSpectrumDataArray[n].Comment2.Equals("Phase Assigned Spectrum - Power [(m/s^2)^2]"))
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                                // denom holds the value being scaled; four divisions
                                                // by jω equal a division by ω⁴. Example at 10 Hz:
                                                // 1+0j becomes about 6.4e-8+0j.
                                                Complex denom = new Complex(phaseAssignedSpectrumDataArray[n].Real[w], phaseAssignedSpectrumDataArray[n].Imaginary[w]);
                                                denom = denom / new Complex(0.0, omega);
                                                denom = denom / new Complex(0.0, omega);
                                                denom = denom / new Complex(0.0, omega);
                                                denom = denom / new Complex(0.0, omega);
                                                phaseAssignedSpectrumDataArray[n].Real[w] = denom.Real;
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = denom.Imaginary;
                                                // As with autospectra, the label changes only after
                                                // the last kept bin, so earlier bins still match.
                                                if (w == (frequencyList.Count - 1)) phaseAssignedSpectrumDataArray[n].Comment2 = "Phase Assigned Spectrum - Power [m^2]";
                                            }
                                            else
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                            }
                                            break;
                                        case -1:
                                            if (phaseAssignedSpectrumDataArray[n].Comment2.Equals("Phase Assigned Spectrum - Power [m^2]"))
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                            }
                                            else if (phaseAssignedSpectrumDataArray[n].Comment2.Equals("Phase Assigned Spectrum - Power [(m/s)^2]"))
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                                // Two divisions by jω multiply by −1/ω². Example at
                                                // 10 Hz: 1+0j becomes about −2.53e-4+0j.
                                                Complex denom = new Complex(phaseAssignedSpectrumDataArray[n].Real[w], phaseAssignedSpectrumDataArray[n].Imaginary[w]);
                                                denom = denom / new Complex(0.0, omega);
                                                denom = denom / new Complex(0.0, omega);
                                                phaseAssignedSpectrumDataArray[n].Real[w] = denom.Real;
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = denom.Imaginary;
                                                if (w == (frequencyList.Count - 1)) phaseAssignedSpectrumDataArray[n].Comment2 = "Phase Assigned Spectrum - Power [m^2]";
                                            }
                                            else if (phaseAssignedSpectrumDataArray[n].Comment2.Equals("Phase Assigned Spectrum - Power [(m/s^2)^2]"))
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                                Complex denom = new Complex(phaseAssignedSpectrumDataArray[n].Real[w], phaseAssignedSpectrumDataArray[n].Imaginary[w]);
                                                denom = denom / new Complex(0.0, omega);
                                                denom = denom / new Complex(0.0, omega);
                                                phaseAssignedSpectrumDataArray[n].Real[w] = denom.Real;
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = denom.Imaginary;
                                                if (w == (frequencyList.Count - 1)) phaseAssignedSpectrumDataArray[n].Comment2 = "Phase Assigned Spectrum - Power [(m/s)^2]";
                                            }
                                            else
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                            }
                                            break;
                                        case 0:
                                            phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                            phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                            break;
                                        case 1:
                                            if (phaseAssignedSpectrumDataArray[n].Comment2.Equals("Phase Assigned Spectrum - Power [m^2]"))
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                                Complex denom = new Complex(phaseAssignedSpectrumDataArray[n].Real[w], phaseAssignedSpectrumDataArray[n].Imaginary[w]);
                                                // Two multiplications by jω multiply by −ω². At 100
                                                // Hz, 1e-10+0j becomes about −3.95e-5+0j.
                                                denom = denom * new Complex(0.0, omega);
                                                denom = denom * new Complex(0.0, omega);
                                                phaseAssignedSpectrumDataArray[n].Real[w] = denom.Real;
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = denom.Imaginary;
                                                if (w == (frequencyList.Count - 1)) phaseAssignedSpectrumDataArray[n].Comment2 = "Phase Assigned Spectrum - Power [(m/s)^2]";
                                            }
                                            else if (phaseAssignedSpectrumDataArray[n].Comment2.Equals("Phase Assigned Spectrum - Power [(m/s)^2]"))
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                                Complex denom = new Complex(phaseAssignedSpectrumDataArray[n].Real[w], phaseAssignedSpectrumDataArray[n].Imaginary[w]);
                                                denom = denom * new Complex(0.0, omega);
                                                denom = denom * new Complex(0.0, omega);
                                                phaseAssignedSpectrumDataArray[n].Real[w] = denom.Real;
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = denom.Imaginary;
                                                if (w == (frequencyList.Count - 1)) phaseAssignedSpectrumDataArray[n].Comment2 = "Phase Assigned Spectrum - Power [(m/s^2)^2]";
                                            }
                                            else if (phaseAssignedSpectrumDataArray[n].Comment2.Equals("Phase Assigned Spectrum - Power [(m/s^2)^2]"))
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                            }
                                            else
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                            }
                                            break;
                                        case 2:
                                            if (phaseAssignedSpectrumDataArray[n].Comment2.Equals("Phase Assigned Spectrum - Power [m^2]"))
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                                Complex denom = new Complex(phaseAssignedSpectrumDataArray[n].Real[w], phaseAssignedSpectrumDataArray[n].Imaginary[w]);
                                                // Four multiplications by jω multiply by ω⁴, a real
                                                // positive factor, so the phase is unchanged.
                                                denom = denom * new Complex(0.0, omega);
                                                denom = denom * new Complex(0.0, omega);
                                                denom = denom * new Complex(0.0, omega);
                                                denom = denom * new Complex(0.0, omega);
                                                phaseAssignedSpectrumDataArray[n].Real[w] = denom.Real;
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = denom.Imaginary;
                                                if (w == (frequencyList.Count - 1)) phaseAssignedSpectrumDataArray[n].Comment2 = "Phase Assigned Spectrum - Power [(m/s^2)^2]";
                                            }
                                            else if (phaseAssignedSpectrumDataArray[n].Comment2.Equals("Phase Assigned Spectrum - Power [(m/s)^2]"))
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                            }
                                            else if (phaseAssignedSpectrumDataArray[n].Comment2.Equals("Phase Assigned Spectrum - Power [(m/s^2)^2]"))
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                            }
                                            else
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                            }
                                            break;
                                    }
                                    w++;
                                }
                            }
                        }
                        else
                        {
                            int w = 0;
                            for (i = 0; i < sweptsineFFTProcessing.FrequencyAxis.Count; i++)
                            {
                                // Falling sweep: the same conversions over the same bins, selected
                                // with the bounds swapped.
                                if ((sweptsineFFTProcessing.FrequencyAxis[i] >= OutputChannels[index].SweepSine.EndFrequency) && (sweptsineFFTProcessing.FrequencyAxis[i] <= OutputChannels[index].SweepSine.StartFrequency))
                                {
                                    double omega = 2 * Math.PI * sweptsineFFTProcessing.FrequencyAxis[i];
                                    switch (applicationSettings.IntegrateDifferentiate)
                                    {
                                        case -2:
                                            if (phaseAssignedSpectrumDataArray[n].Comment2.Equals("Phase Assigned Spectrum - Power [m^2]"))
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                            }
                                            else if (phaseAssignedSpectrumDataArray[n].Comment2.Equals("Phase Assigned Spectrum - Power [(m/s)^2]"))
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                            }
                                            else if (phaseAssignedSpectrumDataArray[n].Comment2.Equals("Phase Assigned Spectrum - Power [(m/s^2)^2]"))
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                                Complex denom = new Complex(phaseAssignedSpectrumDataArray[n].Real[w], phaseAssignedSpectrumDataArray[n].Imaginary[w]);
                                                // Same fourfold division as in the rising case.
                                                denom = denom / new Complex(0.0, omega);
                                                denom = denom / new Complex(0.0, omega);
                                                denom = denom / new Complex(0.0, omega);
                                                denom = denom / new Complex(0.0, omega);
                                                phaseAssignedSpectrumDataArray[n].Real[w] = denom.Real;
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = denom.Imaginary;
                                                if (w == (frequencyList.Count - 1)) phaseAssignedSpectrumDataArray[n].Comment2 = "Phase Assigned Spectrum - Power [m^2]";
                                            }
                                            else
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                            }
                                            break;
                                        case -1:
                                            if (phaseAssignedSpectrumDataArray[n].Comment2.Equals("Phase Assigned Spectrum - Power [m^2]"))
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                            }
                                            else if (phaseAssignedSpectrumDataArray[n].Comment2.Equals("Phase Assigned Spectrum - Power [(m/s)^2]"))
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                                Complex denom = new Complex(phaseAssignedSpectrumDataArray[n].Real[w], phaseAssignedSpectrumDataArray[n].Imaginary[w]);
                                                denom = denom / new Complex(0.0, omega);
                                                denom = denom / new Complex(0.0, omega);
                                                phaseAssignedSpectrumDataArray[n].Real[w] = denom.Real;
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = denom.Imaginary;
                                                if (w == (frequencyList.Count - 1)) phaseAssignedSpectrumDataArray[n].Comment2 = "Phase Assigned Spectrum - Power [m^2]";
                                            }
                                            else if (phaseAssignedSpectrumDataArray[n].Comment2.Equals("Phase Assigned Spectrum - Power [(m/s^2)^2]"))
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                                Complex denom = new Complex(phaseAssignedSpectrumDataArray[n].Real[w], phaseAssignedSpectrumDataArray[n].Imaginary[w]);
                                                denom = denom / new Complex(0.0, omega);
                                                denom = denom / new Complex(0.0, omega);
                                                phaseAssignedSpectrumDataArray[n].Real[w] = denom.Real;
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = denom.Imaginary;
                                                if (w == (frequencyList.Count - 1)) phaseAssignedSpectrumDataArray[n].Comment2 = "Phase Assigned Spectrum - Power [(m/s)^2]";
                                            }
                                            else
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                            }
                                            break;
                                        case 0:
                                            phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                            phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                            break;
                                        case 1:
                                            if (phaseAssignedSpectrumDataArray[n].Comment2.Equals("Phase Assigned Spectrum - Power [m^2]"))
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                                Complex denom = new Complex(phaseAssignedSpectrumDataArray[n].Real[w], phaseAssignedSpectrumDataArray[n].Imaginary[w]);
                                                denom = denom * new Complex(0.0, omega);
                                                denom = denom * new Complex(0.0, omega);
                                                phaseAssignedSpectrumDataArray[n].Real[w] = denom.Real;
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = denom.Imaginary;
                                                if (w == (frequencyList.Count - 1)) phaseAssignedSpectrumDataArray[n].Comment2 = "Phase Assigned Spectrum - Power [(m/s)^2]";
                                            }
                                            else if (phaseAssignedSpectrumDataArray[n].Comment2.Equals("Phase Assigned Spectrum - Power [(m/s)^2]"))
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                                Complex denom = new Complex(phaseAssignedSpectrumDataArray[n].Real[w], phaseAssignedSpectrumDataArray[n].Imaginary[w]);
                                                // Multiplying by jω twice also negates the value, so
                                                // the phase shifts by 180 degrees.
                                                denom = denom * new Complex(0.0, omega);
                                                denom = denom * new Complex(0.0, omega);
                                                phaseAssignedSpectrumDataArray[n].Real[w] = denom.Real;
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = denom.Imaginary;
                                                if (w == (frequencyList.Count - 1)) phaseAssignedSpectrumDataArray[n].Comment2 = "Phase Assigned Spectrum - Power [(m/s^2)^2]";
                                            }
                                            else if (phaseAssignedSpectrumDataArray[n].Comment2.Equals("Phase Assigned Spectrum - Power [(m/s^2)^2]"))
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                            }
                                            else
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                            }
                                            break;
                                        case 2:
                                            if (phaseAssignedSpectrumDataArray[n].Comment2.Equals("Phase Assigned Spectrum - Power [m^2]"))
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                                Complex denom = new Complex(phaseAssignedSpectrumDataArray[n].Real[w], phaseAssignedSpectrumDataArray[n].Imaginary[w]);
                                                denom = denom * new Complex(0.0, omega);
                                                denom = denom * new Complex(0.0, omega);
                                                denom = denom * new Complex(0.0, omega);
                                                denom = denom * new Complex(0.0, omega);
                                                phaseAssignedSpectrumDataArray[n].Real[w] = denom.Real;
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = denom.Imaginary;
                                                if (w == (frequencyList.Count - 1)) phaseAssignedSpectrumDataArray[n].Comment2 = "Phase Assigned Spectrum - Power [(m/s^2)^2]";
                                            }
                                            else if (phaseAssignedSpectrumDataArray[n].Comment2.Equals("Phase Assigned Spectrum - Power [(m/s)^2]"))
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                            }
                                            else if (phaseAssignedSpectrumDataArray[n].Comment2.Equals("Phase Assigned Spectrum - Power [(m/s^2)^2]"))
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                            }
                                            else
                                            {
                                                phaseAssignedSpectrumDataArray[n].Real[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Real()[i];
                                                phaseAssignedSpectrumDataArray[n].Imaginary[w] = sweptsineFFTProcessing.ResponsePhaseAssignedSpectrum.Column(n).Imaginary()[i];
                                            }
                                            break;
                                    }
                                    w++;
                                }
                            }
                        }
                    }
                    // Complex results are packed [frequency, channel] into the fourth argument
                    // slot of OnTestResultsAvailable.
                    Complex[,] phaseAssignedSpectrumData = new Complex[frequencyList.Count, phaseAssignedSpectrumDataArray.Length];
                    for (n = 0; n < phaseAssignedSpectrumDataArray.Length; n++)
                    {
                        for (i = 0; i < frequencyList.Count; i++)
                        {
                            phaseAssignedSpectrumData[i, n] = new Complex(phaseAssignedSpectrumDataArray[n].Real[i], phaseAssignedSpectrumDataArray[n].Imaginary[i]);
                        }
                    }
                    OnTestResultsAvailable(frequencyList.ToArray(), null, null, phaseAssignedSpectrumData, null, null);

                    dataFolder = applicationSettings.DataFolder;
                    if (!Directory.Exists(dataFolder)) Directory.CreateDirectory(dataFolder);
                    // dateTime was declared in the Spectra section and is assigned again here for
                    // this mode's file names.
                    dateTime = DateTime.Now;
                    switch (sweptSineTestSettings.ResultFileFormatType)
                    {
                        case ResultFileFormatTypes.XML:
                            settingsXSerializer = new XmlSerializer(typeof(PhaseAssignedSpectrumData[]));
                            using (StreamWriter file = new StreamWriter(dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Results.xml", false))
                            {
                                settingsXSerializer.Serialize(file, phaseAssignedSpectrumDataArray);
                            }
                            break;
                        case ResultFileFormatTypes.CSV:
                            //
                            // Taking the RESULT file name - CSV - Begin
                            // ==========================================
                            //
                            StreamWriter writerResponse;
                            string respBuff = "";
                            string respStr = "";
                            // Each channel takes four columns: Real, Imaginary, Amplitude and
                            // Phase in degrees. The ",,," after each header cell keeps names above
                            // their four-column group.
                            writerResponse = new StreamWriter(dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Phase Assigned Spectra.csv");
                            respStr = "Name";
                            for (n = 0; n < phaseAssignedSpectrumDataArray.Length; n++)
                            {
                                respStr += "," + phaseAssignedSpectrumDataArray[n].Name + ",,,";
                            }
                            writerResponse.WriteLine(respStr);
                            respStr = "Comment1";
                            for (n = 0; n < phaseAssignedSpectrumDataArray.Length; n++)
                            {
                                respStr += "," + phaseAssignedSpectrumDataArray[n].Comment1 + ",,,";
                            }
                            writerResponse.WriteLine(respStr);
                            respStr = "Comment2";
                            for (n = 0; n < phaseAssignedSpectrumDataArray.Length; n++)
                            {
                                respStr += "," + phaseAssignedSpectrumDataArray[n].Comment2 + ",,,";
                            }
                            writerResponse.WriteLine(respStr);
                            writerResponse.WriteLine();
                            respStr = "Frequency [Hz]";
                            for (n = 0; n < phaseAssignedSpectrumDataArray.Length; n++)
                            {
                                respBuff = phaseAssignedSpectrumDataArray[n].Comment2.Replace("Phase Assigned Spectrum - Power [", "").Replace("]", "");
                                respStr += ",Real [" + respBuff + "]";
                                respStr += ",Imaginary [" + respBuff + "]";
                                respStr += ",Amplitude [" + respBuff + "]";
                                respStr += ",Phase [degrees]";
                            }
                            writerResponse.WriteLine(respStr);
                            for (i = 0; i < frequencyList.Count; i++)
                            {
                                respStr = frequencyList[i].ToString();
                                for (n = 0; n < phaseAssignedSpectrumDataArray.Length; n++)
                                {
                                    respStr += "," + phaseAssignedSpectrumDataArray[n].Real[i].ToString();
                                    respStr += "," + phaseAssignedSpectrumDataArray[n].Imaginary[i].ToString();
                                    respStr += "," + phaseAssignedSpectrumDataArray[n].GetAmplitude(i).ToString();
                                    // GetPhase is called with true, which matches the degrees
                                    // header.
                                    respStr += "," + phaseAssignedSpectrumDataArray[n].GetPhase(i, true).ToString();
                                }
                                writerResponse.WriteLine(respStr);
                            }
                            writerResponse.Flush();
                            writerResponse.Close();
                            writerResponse = null;
                            //
                            //
                            // Taking the RESULT file name - CSV - End
                            //
                            //
                            break;
                        case ResultFileFormatTypes.MATLAB:
                            Export.MatlabBinaryArray(frequencyList.ToArray(), "frequency", dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Phase Assigned Spectra.mat", false);
                            for (n = 0; n < phaseAssignedSpectrumDataArray.Length; n++)
                            {
                                // Real and imaginary parts are recombined into a complex vector
                                // for export, one variable per channel.
                                Vector<Complex> complex = Vector<Complex>.Build.Dense(frequencyList.Count);
                                for (i = 0; i < frequencyList.Count; i++)
                                {
                                    complex[i] = new Complex(phaseAssignedSpectrumDataArray[n].Real[i], phaseAssignedSpectrumDataArray[n].Imaginary[i]);
                                }
                                Export.MatlabBinaryArray(complex, "data_" + phaseAssignedSpectrumDataArray[n].Name.Replace(" ", "_"), dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Phase Assigned Spectra.mat", true);
                            }
                            break;
                    }
                    break;

                //
                //
                // SWEPT SINE FREQUENCY RESPONSE FUNCTIONS, COHERENCE AND PRINCIPAL FORCE CALCULATION
                // ==================================================================================
                //
                //
                case MeasurementModeTypes.FRF:
                    OnFeedback("PROCESS", "Calculating FRFs...");
                    sweptSineTestSettings.AnalysisFFTSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
                    sweptSineTestSettings.AnalysisFFTSettings.AveragingTime = (double)samples / (double)sweptSineTestSettings.AnalysisFFTSettings.SamplingFrequency;
                    // FRF mode enables FRFs and turns off phase-assigned spectra and principal
                    // force. CalcCrossSpectrum and CalcOrdinaryCoherence keep the user's values
                    // and decide which extra results are built below.
                    sweptSineTestSettings.AnalysisFFTSettings.CalcPhaseAssignedSpectrum = false;
                    sweptSineTestSettings.AnalysisFFTSettings.CalcFRF = true;
                    sweptSineTestSettings.AnalysisFFTSettings.CalcPrincipalForce = false;
                    sweptSineTestSettings.AnalysisFFTSettings.ReferenceSignalsIndexes = null;
                    // Couple n of RespRefCouples is crossChannels[n], which also gives the column
                    // n used for FRFs, cross-spectra and coherence below.
                    sweptSineTestSettings.AnalysisFFTSettings.RespRefCouples = new (int, int)[crossChannels.Count];
                    for (i = 0; i < crossChannels.Count; i++)
                    {
                        sweptSineTestSettings.AnalysisFFTSettings.RespRefCouples[i] = (crossChannels[i].RespId, crossChannels[i].RefId);
                    }
                    settingsXSerializer = new XmlSerializer(typeof(SweptSineTestSettings));
                    using (StreamWriter file = new StreamWriter(userAppDataPath + @"\Swept Sine Test Settings.xml", false))
                    {
                        settingsXSerializer.Serialize(file, sweptSineTestSettings);
                    }
                    sweptsineFFTProcessing = new MultiSIMOFFTProcessing(sweptSineTestSettings.AnalysisFFTSettings, activeChannels.Count);
                    totalAverages = sweptsineFFTProcessing.Settings.Averages;
                    sweptsineFFTProcessing.ResultsUpdated += new MultiSIMOFFTProcessing.ResultsUpdatedEventHandler(SweptsineFFTProcessing_ResultsUpdated);
                    signalWeightedMat = Matrix<double>.Build.Dense(sweptSineTestSettings.AnalysisFFTSettings.BlockSize, activeChannels.Count);
                    for (i = 1; i <= sweptSineTestSettings.AnalysisFFTSettings.Averages; i++)
                    {
                        int startSample = Overlaping.Calculate_Offset(i, sweptSineTestSettings.AnalysisFFTSettings.BlockSize, sweptSineTestSettings.AnalysisFFTSettings.Overlap);
                        interleavedSamples = new float[activeChannels.Count * sweptSineTestSettings.AnalysisFFTSettings.BlockSize];
                        wav.Position = 4 * activeChannels.Count * startSample;
                        sample.Read(interleavedSamples, 0, activeChannels.Count * sweptSineTestSettings.AnalysisFFTSettings.BlockSize);
                        for (k = 0; k < activeChannels.Count * sweptSineTestSettings.AnalysisFFTSettings.BlockSize; k++)
                        {
                            int col = k % activeChannels.Count;
                            int row = k / activeChannels.Count;
                            signalWeightedMat[row, col] = interleavedSamples[k];
                        }
                        sweptsineFFTProcessing.Processing(signalWeightedMat);
                        // The FRF matrix goes in its own slot of the progress call; the
                        // phase-assigned slot stays null.
                        OnMultiSIMOFFTProcessingResultsUpdated(i, sweptSineTestSettings.AnalysisFFTSettings.Averages, (double)startSample / deviceCapabilities.SampleRate, 0, sweptsineFFTProcessing.TimeAxis.ToArray(), sweptsineFFTProcessing.FrequencyAxis.ToArray(), sweptsineFFTProcessing.TimeBlock.ToArray(), sweptsineFFTProcessing.AutoSpectrum.ToArray(), null, null, null, sweptsineFFTProcessing.Frf.ToArray(), null);
                    }
                    sweptsineFFTProcessing.ResultsUpdated -= new MultiSIMOFFTProcessing.ResultsUpdatedEventHandler(SweptsineFFTProcessing_ResultsUpdated);

                    wav.Close();
                    wav.Dispose();
                    wav = null;

                    // Band selection as in the other FFT modes, inclusive at both sweep limits.
                    List<double> frequencyDoubleList = new List<double>();
                    if (OutputChannels[index].SweepSine.StartFrequency < OutputChannels[index].SweepSine.EndFrequency)
                    {
                        for (i = 0; i < sweptsineFFTProcessing.FrequencyAxis.Count; i++)
                        {
                            if ((sweptsineFFTProcessing.FrequencyAxis[i] >= OutputChannels[index].SweepSine.StartFrequency) && (sweptsineFFTProcessing.FrequencyAxis[i] <= OutputChannels[index].SweepSine.EndFrequency))
                            {
                                frequencyDoubleList.Add(sweptsineFFTProcessing.FrequencyAxis[i]);
                            }
                        }
                    }
                    else
                    {
                        for (i = 0; i < sweptsineFFTProcessing.FrequencyAxis.Count; i++)
                        {
                            if ((sweptsineFFTProcessing.FrequencyAxis[i] >= OutputChannels[index].SweepSine.EndFrequency) && (sweptsineFFTProcessing.FrequencyAxis[i] <= OutputChannels[index].SweepSine.StartFrequency))
                            {
                                frequencyDoubleList.Add(sweptsineFFTProcessing.FrequencyAxis[i]);
                            }
                        }
                    }
                    // Reassigns the array declared in the Spectra section. The autospectra are
                    // filled exactly as in Spectra mode.
                    autoSpectrumDataArray = new AutoSpectrumData[activeChannels.Count];

                    n = 0;
                    for (i = 0; i < OutputChannels.Count; i++)
                    {
                        if (OutputChannels[i].IsActive && (OutputChannels[i].SignalType == GeneratorSignalType.Sweep))
                        {
                            autoSpectrumDataArray[n] = new AutoSpectrumData(OutputChannels[i].Name, frequencyDoubleList.ToArray());
                            autoSpectrumDataArray[n].Comment1 = "Swept Sine Test";
                            // Example: N/V gives N, which has no slash and so stays without
                            // brackets.
                            respUnit = OutputChannels[i].SensitivityUnit.Replace("/V", "");
                            respUnit = respUnit.Replace("²", "^2");
                            if (respUnit.Contains("/") && !respUnit.StartsWith("(") && !respUnit.EndsWith(")"))
                            {
                                respUnit = "(" + respUnit + ")";
                            }
                            autoSpectrumDataArray[n].Comment2 = "Autospectrum - Power [" + respUnit + "^2]";
                            n++;
                        }
                    }
                    for (i = 0; i < InputChannels.Count; i++)
                    {
                        if (InputChannels[i].IsActive)
                        {
                            autoSpectrumDataArray[n] = new AutoSpectrumData(InputChannels[i].Name, frequencyDoubleList.ToArray());
                            autoSpectrumDataArray[n].Comment1 = "Swept Sine Test";
                            // mV/m/s becomes (m/s), one of the three labels the conversion
                            // recognises.
                            respUnit = InputChannels[i].SensitivityUnit.Replace("mV/", "");
                            respUnit = respUnit.Replace("²", "^2");
                            if (respUnit.Contains("/") && !respUnit.StartsWith("(") && !respUnit.EndsWith(")"))
                            {
                                respUnit = "(" + respUnit + ")";
                            }
                            autoSpectrumDataArray[n].Comment2 = "Autospectrum - Power [" + respUnit + "^2]";
                            n++;
                        }
                    }
                    // The autospectrum conversion is identical to Spectra mode, including
                    // relabelling at the last bin.
                    if (OutputChannels[index].SweepSine.StartFrequency < OutputChannels[index].SweepSine.EndFrequency)
                    {
                        int z = 0;
                        for (i = 0; i < sweptsineFFTProcessing.FrequencyAxis.Count; i++)
                        {
                            if ((sweptsineFFTProcessing.FrequencyAxis[i] >= OutputChannels[index].SweepSine.StartFrequency) && (sweptsineFFTProcessing.FrequencyAxis[i] <= OutputChannels[index].SweepSine.EndFrequency))
                            {
                                double omega = 2 * Math.PI * sweptsineFFTProcessing.FrequencyAxis[i];
                                for (j = 0; j < activeChannels.Count; j++)
                                {
                                    switch (applicationSettings.IntegrateDifferentiate)
                                    {
                                        case -2:
                                            if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [m^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s^2)^2]"))
                                            {
                                                // Example at 50 Hz: ω ≈ 314.2 and ω⁴ ≈ 9.74e9.
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i] * (1 / Math.Pow(omega, 4));
                                                if (z == (frequencyDoubleList.Count - 1)) autoSpectrumDataArray[j].Comment2 = "Autospectrum - Power [m^2]";
                                            }
                                            else
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            break;
                                        case -1:
                                            if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [m^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s)^2]"))
                                            {
                                                // At 50 Hz this divides by ω² ≈ 98696.
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i] * (1 / Math.Pow(omega, 2));
                                                if (z == (frequencyDoubleList.Count - 1)) autoSpectrumDataArray[j].Comment2 = "Autospectrum - Power [m^2]";
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s^2)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i] * (1 / Math.Pow(omega, 2));
                                                if (z == (frequencyDoubleList.Count - 1)) autoSpectrumDataArray[j].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                            }
                                            else
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            break;
                                        case 0:
                                            autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            break;
                                        case 1:
                                            if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [m^2]"))
                                            {
                                                // At 1 kHz, ω² is about 3.95e7.
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i] * Math.Pow(omega, 2);
                                                if (z == (frequencyDoubleList.Count - 1)) autoSpectrumDataArray[j].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i] * Math.Pow(omega, 2);
                                                if (z == (frequencyDoubleList.Count - 1)) autoSpectrumDataArray[j].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s^2)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            else
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            break;
                                        case 2:
                                            if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [m^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i] * Math.Pow(omega, 4);
                                                if (z == (frequencyDoubleList.Count - 1)) autoSpectrumDataArray[j].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s^2)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            else
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            break;
                                    }
                                }
                                z++;
                            }
                        }
                    }
                    else
                    {
                        // Falling sweep: the same conversions with the bounds swapped.
                        int z = 0;
                        for (i = 0; i < sweptsineFFTProcessing.FrequencyAxis.Count; i++)
                        {
                            if ((sweptsineFFTProcessing.FrequencyAxis[i] >= OutputChannels[index].SweepSine.EndFrequency) && (sweptsineFFTProcessing.FrequencyAxis[i] <= OutputChannels[index].SweepSine.StartFrequency))
                            {
                                double omega = 2 * Math.PI * sweptsineFFTProcessing.FrequencyAxis[i];
                                for (j = 0; j < activeChannels.Count; j++)
                                {
                                    switch (applicationSettings.IntegrateDifferentiate)
                                    {
                                        case -2:
                                            if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [m^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s^2)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i] * (1 / Math.Pow(omega, 4));
                                                if (z == (frequencyDoubleList.Count - 1)) autoSpectrumDataArray[j].Comment2 = "Autospectrum - Power [m^2]";
                                            }
                                            else
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            break;
                                        case -1:
                                            if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [m^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i] * (1 / Math.Pow(omega, 2));
                                                if (z == (frequencyDoubleList.Count - 1)) autoSpectrumDataArray[j].Comment2 = "Autospectrum - Power [m^2]";
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s^2)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i] * (1 / Math.Pow(omega, 2));
                                                if (z == (frequencyDoubleList.Count - 1)) autoSpectrumDataArray[j].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                            }
                                            else
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            break;
                                        case 0:
                                            autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            break;
                                        case 1:
                                            if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [m^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i] * Math.Pow(omega, 2);
                                                if (z == (frequencyDoubleList.Count - 1)) autoSpectrumDataArray[j].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i] * Math.Pow(omega, 2);
                                                if (z == (frequencyDoubleList.Count - 1)) autoSpectrumDataArray[j].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s^2)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            else
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            break;
                                        case 2:
                                            if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [m^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i] * Math.Pow(omega, 4);
                                                if (z == (frequencyDoubleList.Count - 1)) autoSpectrumDataArray[j].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            else if (autoSpectrumDataArray[j].Comment2.Equals("Autospectrum - Power [(m/s^2)^2]"))
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            else
                                            {
                                                autoSpectrumDataArray[j].Amplitude[z] = sweptsineFFTProcessing.AutoSpectrum.Column(j)[i];
                                            }
                                            break;
                                    }
                                }
                                z++;
                            }
                        }
                    }
                    // One entry per cross-channel. The entries stay null unless CalcCrossSpectrum
                    // is set, and later code reads them only under the same flag.
                    CrossSpectrumData[] crossSpectrumDataArray = new CrossSpectrumData[crossChannels.Count];
                    if (sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum)
                    {
                        respName = "";
                        respUnit = "";
                        refName = "";
                        refUnit = "";
                        for (n = 0; n < crossChannels.Count; n++)
                        {
                            // Column n of ResponseCrossSpectrum belongs to crossChannels[n].
                            respName = crossChannels[n].RespChannelName;
                            refName = crossChannels[n].RefChannelName;
                            // Each unit is looked up among outputs first and inputs second, so a
                            // name found in both takes the input unit. A name found in neither
                            // keeps the previous pair's unit.
                            if (OutputChannels.Find(f => f.Name == respName) != null)
                            {
                                respUnit = OutputChannels.Find(f => f.Name == crossChannels[n].RespChannelName).SensitivityUnit.Replace("/V", "");
                            }
                            if (InputChannels.Find(f => f.Name == respName) != null)
                            {
                                respUnit = InputChannels.Find(f => f.Name == crossChannels[n].RespChannelName).SensitivityUnit.Replace("mV/", "");
                            }
                            if (OutputChannels.Find(f => f.Name == refName) != null)
                            {
                                refUnit = OutputChannels.Find(f => f.Name == refName).SensitivityUnit.Replace("/V", "");
                            }
                            if (InputChannels.Find(f => f.Name == refName) != null)
                            {
                                refUnit = InputChannels.Find(f => f.Name == refName).SensitivityUnit.Replace("mV/", "");
                            }
                            crossSpectrumDataArray[n] = new CrossSpectrumData(respName + " - " + refName, frequencyDoubleList.Count);
                            crossSpectrumDataArray[n].Comment1 = "Swept Sine Test";
                            respUnit = respUnit.Replace("²", "^2");
                            if (respUnit.Contains("/") && !respUnit.StartsWith("(") && !respUnit.EndsWith(")"))
                            {
                                respUnit = "(" + respUnit + ")";
                            }
                            refUnit = refUnit.Replace("²", "^2");
                            if (refUnit.Contains("/") && !refUnit.StartsWith("(") && !refUnit.EndsWith(")"))
                            {
                                refUnit = "(" + refUnit + ")";
                            }
                            // Label form: Cross-spectrum - [resp.ref], for example [(m/s^2).N].
                            crossSpectrumDataArray[n].Comment2 = "Cross-spectrum - [" + respUnit + "." + refUnit + "]";
                            crossSpectrumDataArray[n].Frequencies = frequencyDoubleList.ToArray();
                            // Rising and falling sweeps keep the same inclusive band; z indexes
                            // the kept bins.
                            if (OutputChannels[index].SweepSine.StartFrequency < OutputChannels[index].SweepSine.EndFrequency)
                            {
                                int z = 0;
                                for (i = 0; i < sweptsineFFTProcessing.FrequencyAxis.Count; i++)
                                {
                                    if ((sweptsineFFTProcessing.FrequencyAxis[i] >= OutputChannels[index].SweepSine.StartFrequency) && (sweptsineFFTProcessing.FrequencyAxis[i] <= OutputChannels[index].SweepSine.EndFrequency))
                                    {
                                        double omega = 2 * Math.PI * sweptsineFFTProcessing.FrequencyAxis[i];
                                        crossSpectrumDataArray[n].Real[z] = sweptsineFFTProcessing.ResponseCrossSpectrum.Column(n).Real()[i];
                                        crossSpectrumDataArray[n].Imaginary[z] = sweptsineFFTProcessing.ResponseCrossSpectrum.Column(n).Imaginary()[i];
                                        // xsm is the raw complex value. ch collects one factor per
                                        // side, and their product is applied once.
                                        Complex xsm = new Complex(crossSpectrumDataArray[n].Real[z], crossSpectrumDataArray[n].Imaginary[z]);
                                        Complex ch = new Complex(1.0, 0.0);
                                        // te and xe start as the current unit labels, so a side
                                        // whose unit is not converted keeps its label.
                                        string te = respUnit;
                                        string xe = refUnit;
                                        // Conversion matches the bracketed labels m, (m/s) and
                                        // (m/s^2), which are the forms produced by the bracketing
                                        // above.
                                        switch (applicationSettings.IntegrateDifferentiate)
                                        {
                                            // -2: an acceleration side gets 1/(jω)², which is
                                            // −1/ω², and is relabelled m. With both sides in
                                            // acceleration, ch = 1/ω⁴.
                                            case -2:
                                                switch (respUnit)
                                                {
                                                    case "m":
                                                        te = "m";
                                                        break;
                                                    case "(m/s)":
                                                        te = "(m/s)";
                                                        break;
                                                    case "(m/s^2)":
                                                        te = "m";
                                                        ch = ch / new Complex(0.0, omega);
                                                        ch = ch / new Complex(0.0, omega);
                                                        break;
                                                }
                                                switch (refUnit)
                                                {
                                                    case "m":
                                                        xe = "m";
                                                        break;
                                                    case "(m/s)":
                                                        xe = "(m/s)";
                                                        break;
                                                    case "(m/s^2)":
                                                        xe = "m";
                                                        ch = ch / new Complex(0.0, omega);
                                                        ch = ch / new Complex(0.0, omega);
                                                        break;
                                                }
                                                xsm = xsm * ch;
                                                crossSpectrumDataArray[n].Real[z] = xsm.Real;
                                                crossSpectrumDataArray[n].Imaginary[z] = xsm.Imaginary;
                                                // Relabelled only at the last kept bin, as for the
                                                // other results.
                                                if (z == (frequencyDoubleList.Count - 1)) crossSpectrumDataArray[n].Comment2 = "Cross-spectrum - [" + te + "." + xe + "]";
                                                break;
                                            // -1: velocity becomes displacement and acceleration
                                            // becomes velocity, with one division by jω per side.
                                            // With both sides converted, ch = 1/(jω)² = −1/ω².
                                            case -1:
                                                switch (respUnit)
                                                {
                                                    case "m":
                                                        te = "m";
                                                        break;
                                                    case "(m/s)":
                                                        te = "m";
                                                        ch = ch / new Complex(0.0, omega);
                                                        break;
                                                    case "(m/s^2)":
                                                        te = "(m/s)";
                                                        ch = ch / new Complex(0.0, omega);
                                                        break;
                                                }
                                                switch (refUnit)
                                                {
                                                    case "m":
                                                        xe = "m";
                                                        break;
                                                    case "(m/s)":
                                                        xe = "m";
                                                        ch = ch / new Complex(0.0, omega);
                                                        break;
                                                    case "(m/s^2)":
                                                        xe = "(m/s)";
                                                        ch = ch / new Complex(0.0, omega);
                                                        break;
                                                }
                                                xsm = xsm * ch;
                                                crossSpectrumDataArray[n].Real[z] = xsm.Real;
                                                crossSpectrumDataArray[n].Imaginary[z] = xsm.Imaginary;
                                                if (z == (frequencyDoubleList.Count - 1)) crossSpectrumDataArray[n].Comment2 = "Cross-spectrum - [" + te + "." + xe + "]";
                                                break;
                                            // 0 rewrites the raw values already stored and keeps
                                            // the label.
                                            case 0:
                                                crossSpectrumDataArray[n].Real[z] = sweptsineFFTProcessing.ResponseCrossSpectrum.Column(n).Real()[i];
                                                crossSpectrumDataArray[n].Imaginary[z] = sweptsineFFTProcessing.ResponseCrossSpectrum.Column(n).Imaginary()[i];
                                                break;
                                            // 1: displacement and velocity step up once,
                                            // multiplied by jω per side. Acceleration is kept.
                                            case 1:
                                                switch (respUnit)
                                                {
                                                    case "m":
                                                        te = "(m/s)";
                                                        ch = ch * new Complex(0.0, omega);
                                                        break;
                                                    case "(m/s)":
                                                        te = "(m/s^2)";
                                                        ch = ch * new Complex(0.0, omega);
                                                        break;
                                                    case "(m/s^2)":
                                                        te = "(m/s^2)";
                                                        break;
                                                }
                                                switch (refUnit)
                                                {
                                                    case "m":
                                                        xe = "(m/s)";
                                                        ch = ch * new Complex(0.0, omega);
                                                        break;
                                                    case "(m/s)":
                                                        xe = "(m/s^2)";
                                                        ch = ch * new Complex(0.0, omega);
                                                        break;
                                                    case "(m/s^2)":
                                                        xe = "(m/s^2)";
                                                        break;
                                                }
                                                xsm = xsm * ch;
                                                crossSpectrumDataArray[n].Real[z] = xsm.Real;
                                                crossSpectrumDataArray[n].Imaginary[z] = xsm.Imaginary;
                                                if (z == (frequencyDoubleList.Count - 1)) crossSpectrumDataArray[n].Comment2 = "Cross-spectrum - [" + te + "." + xe + "]";
                                                break;
                                            // 2: displacement becomes acceleration with (jω)² =
                                            // −ω² per side. Other units are kept.
                                            case 2:
                                                switch (respUnit)
                                                {
                                                    case "m":
                                                        te = "(m/s^2)";
                                                        ch = ch * new Complex(0.0, omega);
                                                        ch = ch * new Complex(0.0, omega);
                                                        break;
                                                    case "(m/s)":
                                                        te = "(m/s)";
                                                        break;
                                                    case "(m/s^2)":
                                                        te = "(m/s^2)";
                                                        break;
                                                }
                                                switch (refUnit)
                                                {
                                                    case "m":
                                                        xe = "(m/s^2)";
                                                        ch = ch * new Complex(0.0, omega);
                                                        ch = ch * new Complex(0.0, omega);
                                                        break;
                                                    case "(m/s)":
                                                        xe = "(m/s)";
                                                        break;
                                                    case "(m/s^2)":
                                                        xe = "(m/s^2)";
                                                        break;
                                                }
                                                xsm = xsm * ch;
                                                crossSpectrumDataArray[n].Real[z] = xsm.Real;
                                                crossSpectrumDataArray[n].Imaginary[z] = xsm.Imaginary;
                                                if (z == (frequencyDoubleList.Count - 1)) crossSpectrumDataArray[n].Comment2 = "Cross-spectrum - [" + te + "." + xe + "]";
                                                break;
                                        }
                                        z++;
                                    }
                                }
                            }
                            else
                            {
                                // Falling sweep: same per-side conversions over the same bins.
                                int z = 0;
                                for (i = 0; i < sweptsineFFTProcessing.FrequencyAxis.Count; i++)
                                {
                                    if ((sweptsineFFTProcessing.FrequencyAxis[i] >= OutputChannels[index].SweepSine.EndFrequency) && (sweptsineFFTProcessing.FrequencyAxis[i] <= OutputChannels[index].SweepSine.StartFrequency))
                                    {
                                        double omega = 2 * Math.PI * sweptsineFFTProcessing.FrequencyAxis[i];
                                        crossSpectrumDataArray[n].Real[z] = sweptsineFFTProcessing.ResponseCrossSpectrum.Column(n).Real()[i];
                                        crossSpectrumDataArray[n].Imaginary[z] = sweptsineFFTProcessing.ResponseCrossSpectrum.Column(n).Imaginary()[i];
                                        Complex xsm = new Complex(crossSpectrumDataArray[n].Real[z], crossSpectrumDataArray[n].Imaginary[z]);
                                        Complex ch = new Complex(1.0, 0.0);
                                        string te = respUnit;
                                        string xe = refUnit;
                                        switch (applicationSettings.IntegrateDifferentiate)
                                        {
                                            case -2:
                                                switch (respUnit)
                                                {
                                                    case "m":
                                                        te = "m";
                                                        break;
                                                    case "(m/s)":
                                                        te = "(m/s)";
                                                        break;
                                                    case "(m/s^2)":
                                                        te = "m";
                                                        ch = ch / new Complex(0.0, omega);
                                                        ch = ch / new Complex(0.0, omega);
                                                        break;
                                                }
                                                switch (refUnit)
                                                {
                                                    case "m":
                                                        xe = "m";
                                                        break;
                                                    case "(m/s)":
                                                        xe = "(m/s)";
                                                        break;
                                                    case "(m/s^2)":
                                                        xe = "m";
                                                        ch = ch / new Complex(0.0, omega);
                                                        ch = ch / new Complex(0.0, omega);
                                                        break;
                                                }
                                                xsm = xsm * ch;
                                                crossSpectrumDataArray[n].Real[z] = xsm.Real;
                                                crossSpectrumDataArray[n].Imaginary[z] = xsm.Imaginary;
                                                if (z == (frequencyDoubleList.Count - 1)) crossSpectrumDataArray[n].Comment2 = "Cross-spectrum - [" + te + "." + xe + "]";
                                                break;
                                            case -1:
                                                switch (respUnit)
                                                {
                                                    case "m":
                                                        te = "m";
                                                        break;
                                                    case "(m/s)":
                                                        te = "m";
                                                        ch = ch / new Complex(0.0, omega);
                                                        break;
                                                    case "(m/s^2)":
                                                        te = "(m/s)";
                                                        ch = ch / new Complex(0.0, omega);
                                                        break;
                                                }
                                                switch (refUnit)
                                                {
                                                    case "m":
                                                        xe = "m";
                                                        break;
                                                    case "(m/s)":
                                                        xe = "m";
                                                        ch = ch / new Complex(0.0, omega);
                                                        break;
                                                    case "(m/s^2)":
                                                        xe = "(m/s)";
                                                        ch = ch / new Complex(0.0, omega);
                                                        break;
                                                }
                                                xsm = xsm * ch;
                                                crossSpectrumDataArray[n].Real[z] = xsm.Real;
                                                crossSpectrumDataArray[n].Imaginary[z] = xsm.Imaginary;
                                                if (z == (frequencyDoubleList.Count - 1)) crossSpectrumDataArray[n].Comment2 = "Cross-spectrum - [" + te + "." + xe + "]";
                                                break;
                                            case 0:
                                                crossSpectrumDataArray[n].Real[z] = sweptsineFFTProcessing.ResponseCrossSpectrum.Column(n).Real()[i];
                                                crossSpectrumDataArray[n].Imaginary[z] = sweptsineFFTProcessing.ResponseCrossSpectrum.Column(n).Imaginary()[i];
                                                break;
                                            case 1:
                                                switch (respUnit)
                                                {
                                                    case "m":
                                                        te = "(m/s)";
                                                        ch = ch * new Complex(0.0, omega);
                                                        break;
                                                    case "(m/s)":
                                                        te = "(m/s^2)";
                                                        ch = ch * new Complex(0.0, omega);
                                                        break;
                                                    case "(m/s^2)":
                                                        te = "(m/s^2)";
                                                        break;
                                                }
                                                switch (refUnit)
                                                {
                                                    case "m":
                                                        xe = "(m/s)";
                                                        ch = ch * new Complex(0.0, omega);
                                                        break;
                                                    case "(m/s)":
                                                        xe = "(m/s^2)";
                                                        ch = ch * new Complex(0.0, omega);
                                                        break;
                                                    case "(m/s^2)":
                                                        xe = "(m/s^2)";
                                                        break;
                                                }
                                                xsm = xsm * ch;
                                                crossSpectrumDataArray[n].Real[z] = xsm.Real;
                                                crossSpectrumDataArray[n].Imaginary[z] = xsm.Imaginary;
                                                if (z == (frequencyDoubleList.Count - 1)) crossSpectrumDataArray[n].Comment2 = "Cross-spectrum - [" + te + "." + xe + "]";
                                                break;
                                            case 2:
                                                switch (respUnit)
                                                {
                                                    case "m":
                                                        te = "(m/s^2)";
                                                        ch = ch * new Complex(0.0, omega);
                                                        ch = ch * new Complex(0.0, omega);
                                                        break;
                                                    case "(m/s)":
                                                        te = "(m/s)";
                                                        break;
                                                    case "(m/s^2)":
                                                        te = "(m/s^2)";
                                                        break;
                                                }
                                                switch (refUnit)
                                                {
                                                    case "m":
                                                        xe = "(m/s^2)";
                                                        ch = ch * new Complex(0.0, omega);
                                                        ch = ch * new Complex(0.0, omega);
                                                        break;
                                                    case "(m/s)":
                                                        xe = "(m/s)";
                                                        break;
                                                    case "(m/s^2)":
                                                        xe = "(m/s^2)";
                                                        break;
                                                }
                                                xsm = xsm * ch;
                                                crossSpectrumDataArray[n].Real[z] = xsm.Real;
                                                crossSpectrumDataArray[n].Imaginary[z] = xsm.Imaginary;
                                                if (z == (frequencyDoubleList.Count - 1)) crossSpectrumDataArray[n].Comment2 = "Cross-spectrum - [" + te + "." + xe + "]";
                                                break;
                                        }
                                        z++;
                                    }
                                }
                            }
                        }
                    }
                    // FRFs are always built, one per cross-channel, with the same unit lookup as
                    // the cross-spectra.
                    FRFData[] frfDataArray = new FRFData[crossChannels.Count];
                    respName = "";
                    respUnit = "";
                    refName = "";
                    refUnit = "";
                    for (n = 0; n < crossChannels.Count; n++)
                    {
                        respName = crossChannels[n].RespChannelName;
                        refName = crossChannels[n].RefChannelName;
                        if (OutputChannels.Find(f => f.Name == respName) != null)
                        {
                            respUnit = OutputChannels.Find(f => f.Name == crossChannels[n].RespChannelName).SensitivityUnit.Replace("/V", "");
                        }
                        if (InputChannels.Find(f => f.Name == respName) != null)
                        {
                            respUnit = InputChannels.Find(f => f.Name == crossChannels[n].RespChannelName).SensitivityUnit.Replace("mV/", "");
                        }
                        if (OutputChannels.Find(f => f.Name == refName) != null)
                        {
                            refUnit = OutputChannels.Find(f => f.Name == refName).SensitivityUnit.Replace("/V", "");
                        }
                        if (InputChannels.Find(f => f.Name == refName) != null)
                        {
                            refUnit = InputChannels.Find(f => f.Name == refName).SensitivityUnit.Replace("mV/", "");
                        }
                        frfDataArray[n] = new FRFData(respName + " - " + refName, frequencyDoubleList.Count);
                        frfDataArray[n].Comment1 = "Swept Sine Test";
                        respUnit = respUnit.Replace("²", "^2");
                        if (respUnit.Contains("/") && !respUnit.StartsWith("(") && !respUnit.EndsWith(")"))
                        {
                            respUnit = "(" + respUnit + ")";
                        }
                        refUnit = refUnit.Replace("²", "^2");
                        if (refUnit.Contains("/") && !refUnit.StartsWith("(") && !refUnit.EndsWith(")"))
                        {
                            refUnit = "(" + refUnit + ")";
                        }
                        // Label form: FRF - [resp/ref], for example FRF - [(m/s^2)/N].
                        frfDataArray[n].Comment2 = "FRF - [" + respUnit + "/" + refUnit + "]";
                        frfDataArray[n].Frequencies = frequencyDoubleList.ToArray();
                        if (OutputChannels[index].SweepSine.StartFrequency < OutputChannels[index].SweepSine.EndFrequency)
                        {
                            int z = 0;
                            for (i = 0; i < sweptsineFFTProcessing.FrequencyAxis.Count; i++)
                            {
                                if ((sweptsineFFTProcessing.FrequencyAxis[i] >= OutputChannels[index].SweepSine.StartFrequency) && (sweptsineFFTProcessing.FrequencyAxis[i] <= OutputChannels[index].SweepSine.EndFrequency))
                                {
                                    double omega = 2 * Math.PI * sweptsineFFTProcessing.FrequencyAxis[i];
                                    frfDataArray[n].Real[z] = sweptsineFFTProcessing.Frf.Column(n).Real()[i];
                                    frfDataArray[n].Imaginary[z] = sweptsineFFTProcessing.Frf.Column(n).Imaginary()[i];
                                    // For an FRF, the response is in the numerator and the
                                    // reference in the denominator, so a factor on the reference
                                    // side is the inverse of the one on the response side.
                                    Complex TF = new Complex(frfDataArray[n].Real[z], frfDataArray[n].Imaginary[z]);
                                    Complex ch = new Complex(1.0, 0.0);
                                    string te = respUnit;
                                    string xe = refUnit;
                                    switch (applicationSettings.IntegrateDifferentiate)
                                    {
                                        // -2: an acceleration response is divided by (jω)², and an
                                        // acceleration reference is multiplied by (jω)². Example
                                        // at 10 Hz: 1 (m/s^2)/N becomes 1/(−3948) ≈ −2.53e-4 m/N.
                                        case -2:
                                            switch (respUnit)
                                            {
                                                case "m":
                                                    te = "m";
                                                    break;
                                                case "(m/s)":
                                                    te = "(m/s)";
                                                    break;
                                                case "(m/s^2)":
                                                    te = "m";
                                                    ch = ch / new Complex(0.0, omega);
                                                    ch = ch / new Complex(0.0, omega);
                                                    break;
                                            }
                                            switch (refUnit)
                                            {
                                                case "m":
                                                    xe = "m";
                                                    break;
                                                case "(m/s)":
                                                    xe = "(m/s)";
                                                    break;
                                                case "(m/s^2)":
                                                    xe = "m";
                                                    ch = ch * new Complex(0.0, omega);
                                                    ch = ch * new Complex(0.0, omega);
                                                    break;
                                            }
                                            TF = TF * ch;
                                            frfDataArray[n].Real[z] = TF.Real;
                                            frfDataArray[n].Imaginary[z] = TF.Imaginary;
                                            if (z == (frequencyDoubleList.Count - 1)) frfDataArray[n].Comment2 = "FRF - [" + te + "/" + xe + "]";
                                            break;
                                        // -1: the response is divided by jω and the reference
                                        // multiplied by jω. Example at 10 Hz: 1 (m/s^2)/N becomes
                                        // −j/62.83 ≈ −0.0159j (m/s)/N.
                                        case -1:
                                            switch (respUnit)
                                            {
                                                case "m":
                                                    te = "m";
                                                    break;
                                                case "(m/s)":
                                                    te = "m";
                                                    ch = ch / new Complex(0.0, omega);
                                                    break;
                                                case "(m/s^2)":
                                                    te = "(m/s)";
                                                    ch = ch / new Complex(0.0, omega);
                                                    break;
                                            }
                                            switch (refUnit)
                                            {
                                                case "m":
                                                    xe = "m";
                                                    break;
                                                case "(m/s)":
                                                    xe = "m";
                                                    ch = ch * new Complex(0.0, omega);
                                                    break;
                                                case "(m/s^2)":
                                                    xe = "(m/s)";
                                                    ch = ch * new Complex(0.0, omega);
                                                    break;
                                            }
                                            TF = TF * ch;
                                            frfDataArray[n].Real[z] = TF.Real;
                                            frfDataArray[n].Imaginary[z] = TF.Imaginary;
                                            if (z == (frequencyDoubleList.Count - 1)) frfDataArray[n].Comment2 = "FRF - [" + te + "/" + xe + "]";
                                            break;
                                        // 0 copies the raw FRF and keeps the label.
                                        case 0:
                                            frfDataArray[n].Real[z] = sweptsineFFTProcessing.Frf.Column(n).Real()[i];
                                            frfDataArray[n].Imaginary[z] = sweptsineFFTProcessing.Frf.Column(n).Imaginary()[i];
                                            break;
                                        // 1: the response is multiplied by jω and the reference
                                        // divided by jω.
                                        case 1:
                                            switch (respUnit)
                                            {
                                                case "m":
                                                    te = "(m/s)";
                                                    ch = ch * new Complex(0.0, omega);
                                                    break;
                                                case "(m/s)":
                                                    te = "(m/s^2)";
                                                    ch = ch * new Complex(0.0, omega);
                                                    break;
                                                case "(m/s^2)":
                                                    te = "(m/s^2)";
                                                    break;
                                            }
                                            switch (refUnit)
                                            {
                                                case "m":
                                                    xe = "(m/s)";
                                                    ch = ch / new Complex(0.0, omega);
                                                    break;
                                                case "(m/s)":
                                                    xe = "(m/s^2)";
                                                    ch = ch / new Complex(0.0, omega);
                                                    break;
                                                case "(m/s^2)":
                                                    xe = "(m/s^2)";
                                                    break;
                                            }
                                            TF = TF * ch;
                                            frfDataArray[n].Real[z] = TF.Real;
                                            frfDataArray[n].Imaginary[z] = TF.Imaginary;
                                            if (z == (frequencyDoubleList.Count - 1)) frfDataArray[n].Comment2 = "FRF - [" + te + "/" + xe + "]";
                                            break;
                                        // 2: a displacement response is multiplied by (jω)², and a
                                        // displacement reference is divided by it.
                                        case 2:
                                            switch (respUnit)
                                            {
                                                case "m":
                                                    te = "(m/s^2)";
                                                    ch = ch * new Complex(0.0, omega);
                                                    ch = ch * new Complex(0.0, omega);
                                                    break;
                                                case "(m/s)":
                                                    te = "(m/s)";
                                                    break;
                                                case "(m/s^2)":
                                                    te = "(m/s^2)";
                                                    break;
                                            }
                                            switch (refUnit)
                                            {
                                                case "m":
                                                    xe = "(m/s^2)";
                                                    ch = ch / new Complex(0.0, omega);
                                                    ch = ch / new Complex(0.0, omega);
                                                    break;
                                                case "(m/s)":
                                                    xe = "(m/s)";
                                                    break;
                                                case "(m/s^2)":
                                                    xe = "(m/s^2)";
                                                    break;
                                            }
                                            TF = TF * ch;
                                            frfDataArray[n].Real[z] = TF.Real;
                                            frfDataArray[n].Imaginary[z] = TF.Imaginary;
                                            if (z == (frequencyDoubleList.Count - 1)) frfDataArray[n].Comment2 = "FRF - [" + te + "/" + xe + "]";
                                            break;
                                    }
                                    z++;
                                }
                            }
                        }
                        else
                        {
                            // Falling sweep: same FRF conversions over the same bins.
                            int z = 0;
                            for (i = 0; i < sweptsineFFTProcessing.FrequencyAxis.Count; i++)
                            {
                                if ((sweptsineFFTProcessing.FrequencyAxis[i] >= OutputChannels[index].SweepSine.EndFrequency) && (sweptsineFFTProcessing.FrequencyAxis[i] <= OutputChannels[index].SweepSine.StartFrequency))
                                {
                                    double omega = 2 * Math.PI * sweptsineFFTProcessing.FrequencyAxis[i];
                                    frfDataArray[n].Real[z] = sweptsineFFTProcessing.Frf.Column(n).Real()[i];
                                    frfDataArray[n].Imaginary[z] = sweptsineFFTProcessing.Frf.Column(n).Imaginary()[i];
                                    Complex TF = new Complex(frfDataArray[n].Real[z], frfDataArray[n].Imaginary[z]);
                                    Complex ch = new Complex(1.0, 0.0);
                                    string te = respUnit;
                                    string xe = refUnit;
                                    switch (applicationSettings.IntegrateDifferentiate)
                                    {
                                        case -2:
                                            switch (respUnit)
                                            {
                                                case "m":
                                                    te = "m";
                                                    break;
                                                case "(m/s)":
                                                    te = "(m/s)";
                                                    break;
                                                case "(m/s^2)":
                                                    te = "m";
                                                    ch = ch / new Complex(0.0, omega);
                                                    ch = ch / new Complex(0.0, omega);
                                                    break;
                                            }
                                            switch (refUnit)
                                            {
                                                case "m":
                                                    xe = "m";
                                                    break;
                                                case "(m/s)":
                                                    xe = "(m/s)";
                                                    break;
                                                case "(m/s^2)":
                                                    xe = "m";
                                                    ch = ch * new Complex(0.0, omega);
                                                    ch = ch * new Complex(0.0, omega);
                                                    break;
                                            }
                                            TF = TF * ch;
                                            frfDataArray[n].Real[z] = TF.Real;
                                            frfDataArray[n].Imaginary[z] = TF.Imaginary;
                                            if (z == (frequencyDoubleList.Count - 1)) frfDataArray[n].Comment2 = "FRF - [" + te + "/" + xe + "]";
                                            break;
                                        case -1:
                                            switch (respUnit)
                                            {
                                                case "m":
                                                    te = "m";
                                                    break;
                                                case "(m/s)":
                                                    te = "m";
                                                    ch = ch / new Complex(0.0, omega);
                                                    break;
                                                case "(m/s^2)":
                                                    te = "(m/s)";
                                                    ch = ch / new Complex(0.0, omega);
                                                    break;
                                            }
                                            switch (refUnit)
                                            {
                                                case "m":
                                                    xe = "m";
                                                    break;
                                                case "(m/s)":
                                                    xe = "m";
                                                    ch = ch * new Complex(0.0, omega);
                                                    break;
                                                case "(m/s^2)":
                                                    xe = "(m/s)";
                                                    ch = ch * new Complex(0.0, omega);
                                                    break;
                                            }
                                            TF = TF * ch;
                                            frfDataArray[n].Real[z] = TF.Real;
                                            frfDataArray[n].Imaginary[z] = TF.Imaginary;
                                            if (z == (frequencyDoubleList.Count - 1)) frfDataArray[n].Comment2 = "FRF - [" + te + "/" + xe + "]";
                                            break;
                                        case 0:
                                            frfDataArray[n].Real[z] = sweptsineFFTProcessing.Frf.Column(n).Real()[i];
                                            frfDataArray[n].Imaginary[z] = sweptsineFFTProcessing.Frf.Column(n).Imaginary()[i];
                                            break;
                                        case 1:
                                            switch (respUnit)
                                            {
                                                case "m":
                                                    te = "(m/s)";
                                                    ch = ch * new Complex(0.0, omega);
                                                    break;
                                                case "(m/s)":
                                                    te = "(m/s^2)";
                                                    ch = ch * new Complex(0.0, omega);
                                                    break;
                                                case "(m/s^2)":
                                                    te = "(m/s^2)";
                                                    break;
                                            }
                                            switch (refUnit)
                                            {
                                                case "m":
                                                    xe = "(m/s)";
                                                    ch = ch / new Complex(0.0, omega);
                                                    break;
                                                case "(m/s)":
                                                    xe = "(m/s^2)";
                                                    ch = ch / new Complex(0.0, omega);
                                                    break;
                                                case "(m/s^2)":
                                                    xe = "(m/s^2)";
                                                    break;
                                            }
                                            TF = TF * ch;
                                            frfDataArray[n].Real[z] = TF.Real;
                                            frfDataArray[n].Imaginary[z] = TF.Imaginary;
                                            if (z == (frequencyDoubleList.Count - 1)) frfDataArray[n].Comment2 = "FRF - [" + te + "/" + xe + "]";
                                            break;
                                        case 2:
                                            switch (respUnit)
                                            {
                                                case "m":
                                                    te = "(m/s^2)";
                                                    ch = ch * new Complex(0.0, omega);
                                                    ch = ch * new Complex(0.0, omega);
                                                    break;
                                                case "(m/s)":
                                                    te = "(m/s)";
                                                    break;
                                                case "(m/s^2)":
                                                    te = "(m/s^2)";
                                                    break;
                                            }
                                            switch (refUnit)
                                            {
                                                case "m":
                                                    xe = "(m/s^2)";
                                                    ch = ch / new Complex(0.0, omega);
                                                    ch = ch / new Complex(0.0, omega);
                                                    break;
                                                case "(m/s)":
                                                    xe = "(m/s)";
                                                    break;
                                                case "(m/s^2)":
                                                    xe = "(m/s^2)";
                                                    break;
                                            }
                                            TF = TF * ch;
                                            frfDataArray[n].Real[z] = TF.Real;
                                            frfDataArray[n].Imaginary[z] = TF.Imaginary;
                                            if (z == (frequencyDoubleList.Count - 1)) frfDataArray[n].Comment2 = "FRF - [" + te + "/" + xe + "]";
                                            break;
                                    }
                                    z++;
                                }
                            }
                        }
                    }
                    // Coherence entries are created only when CalcOrdinaryCoherence is set. The
                    // values are real and unitless and are never converted.
                    CoherenceData[] coherenceDataArray = new CoherenceData[crossChannels.Count];
                    if (sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                    {
                        respName = "";
                        refName = "";
                        for (n = 0; n < crossChannels.Count; n++)
                        {
                            respName = crossChannels[n].RespChannelName;
                            refName = crossChannels[n].RefChannelName;
                            coherenceDataArray[n] = new CoherenceData(respName + " - " + refName, frequencyDoubleList.Count);
                            coherenceDataArray[n].Comment1 = "Swept Sine Test";
                            coherenceDataArray[n].Comment2 = "Coherence - []";
                            coherenceDataArray[n].Frequencies = frequencyDoubleList.ToArray();
                            if (OutputChannels[index].SweepSine.StartFrequency < OutputChannels[index].SweepSine.EndFrequency)
                            {
                                int z = 0;
                                for (i = 0; i < sweptsineFFTProcessing.FrequencyAxis.Count; i++)
                                {
                                    if ((sweptsineFFTProcessing.FrequencyAxis[i] >= OutputChannels[index].SweepSine.StartFrequency) && (sweptsineFFTProcessing.FrequencyAxis[i] <= OutputChannels[index].SweepSine.EndFrequency))
                                    {
                                        // Column n of Coherence belongs to crossChannels[n], like
                                        // the FRF columns.
                                        coherenceDataArray[n].Value[z] = sweptsineFFTProcessing.Coherence.Column(n)[i];
                                        z++;
                                    }
                                }
                            }
                            else
                            {
                                int z = 0;
                                for (i = 0; i < sweptsineFFTProcessing.FrequencyAxis.Count; i++)
                                {
                                    if ((sweptsineFFTProcessing.FrequencyAxis[i] >= OutputChannels[index].SweepSine.EndFrequency) && (sweptsineFFTProcessing.FrequencyAxis[i] <= OutputChannels[index].SweepSine.StartFrequency))
                                    {
                                        coherenceDataArray[n].Value[z] = sweptsineFFTProcessing.Coherence.Column(n)[i];
                                        z++;
                                    }
                                }
                            }
                        }
                    }
                    // The result matrices are always allocated. The cross and coherence matrices
                    // stay at default values when their flag is off, and are then passed as null.
                    double[,] autoSpectrumData_2 = new double[frequencyDoubleList.Count, autoSpectrumDataArray.Length];
                    Complex[,] crossSpectrumData = new Complex[frequencyDoubleList.Count, crossSpectrumDataArray.Length];
                    Complex[,] frfData = new Complex[frequencyDoubleList.Count, frfDataArray.Length];
                    double[,] coherenceData = new double[frequencyDoubleList.Count, coherenceDataArray.Length];
                    for (j = 0; j < autoSpectrumDataArray.Length; j++)
                    {
                        for (i = 0; i < frequencyDoubleList.Count; i++)
                        {
                            autoSpectrumData_2[i, j] = autoSpectrumDataArray[j].Amplitude[i];
                        }
                    }
                    if (sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum)
                    {
                        for (j = 0; j < crossSpectrumDataArray.Length; j++)
                        {
                            for (i = 0; i < frequencyDoubleList.Count; i++)
                            {
                                crossSpectrumData[i, j] = new Complex(crossSpectrumDataArray[j].Real[i], crossSpectrumDataArray[j].Imaginary[i]);
                            }
                        }
                    }
                    for (j = 0; j < frfDataArray.Length; j++)
                    {
                        for (i = 0; i < frequencyDoubleList.Count; i++)
                        {
                            frfData[i, j] = new Complex(frfDataArray[j].Real[i], frfDataArray[j].Imaginary[i]);
                        }
                    }
                    if (sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                    {
                        for (j = 0; j < coherenceDataArray.Length; j++)
                        {
                            for (i = 0; i < frequencyDoubleList.Count; i++)
                            {
                                coherenceData[i, j] = coherenceDataArray[j].Value[i];
                            }
                        }
                    }
                    // Exactly one of the four calls runs, chosen by the two flags. The third slot
                    // takes cross-spectra, the fifth FRFs and the sixth coherence.
                    if (!sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum && !sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                        OnTestResultsAvailable(frequencyDoubleList.ToArray(), autoSpectrumData_2, null, null, frfData, null);
                    if (sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum && !sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                        OnTestResultsAvailable(frequencyDoubleList.ToArray(), autoSpectrumData_2, crossSpectrumData, null, frfData, null);
                    if (!sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum && sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                        OnTestResultsAvailable(frequencyDoubleList.ToArray(), autoSpectrumData_2, null, null, frfData, coherenceData);
                    if (sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum && sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                        OnTestResultsAvailable(frequencyDoubleList.ToArray(), autoSpectrumData_2, crossSpectrumData, null, frfData, coherenceData);

                    dataFolder = applicationSettings.DataFolder;
                    if (!Directory.Exists(dataFolder)) Directory.CreateDirectory(dataFolder);
                    dateTime = DateTime.Now;
                    switch (sweptSineTestSettings.ResultFileFormatType)
                    {
                        case ResultFileFormatTypes.XML:
                            // XML output wraps everything in one MixedData object. Labels come
                            // from each entry's Name and sizes from the first entry of each group,
                            // so at least one cross-channel is needed for the FRF group.
                            string[] autoSpectrumLabels = new string[autoSpectrumDataArray.Length];
                            for (n = 0; n < autoSpectrumDataArray.Length; n++)
                            {
                                autoSpectrumLabels[n] = autoSpectrumDataArray[n].Name;
                            }
                            string[] crossSpectrumLabels = new string[crossSpectrumDataArray.Length];
                            if (sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum)
                            {
                                for (n = 0; n < crossSpectrumDataArray.Length; n++)
                                {
                                    crossSpectrumLabels[n] = crossSpectrumDataArray[n].Name;
                                }
                            }
                            string[] frfLabels = new string[frfDataArray.Length];
                            for (n = 0; n < frfDataArray.Length; n++)
                            {
                                frfLabels[n] = frfDataArray[n].Name;
                            }
                            string[] coherenceLabels = new string[coherenceDataArray.Length];
                            if (sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                for (n = 0; n < coherenceDataArray.Length; n++)
                                {
                                    coherenceLabels[n] = coherenceDataArray[n].Name;
                                }
                            }
                            MixedData mixedData = null;
                            if (!sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum && !sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                // The arguments are count, labels and size for autospectra,
                                // cross-spectra, FRFs, coherence and one further group, which is
                                // always 0, null, 0 here. Groups that are not computed get the
                                // same zero triple.
                                mixedData = new MixedData(autoSpectrumDataArray.Length, autoSpectrumLabels, autoSpectrumDataArray[0].Size, 0, null, 0, frfDataArray.Length, frfLabels, frfDataArray[0].Size, 0, null, 0, 0, null, 0);
                                for (n = 0; n < autoSpectrumDataArray.Length; n++)
                                {
                                    mixedData.autoSpectrumDatas[n] = autoSpectrumDataArray[n];
                                }
                                for (n = 0; n < frfDataArray.Length; n++)
                                {
                                    mixedData.frfDatas[n] = frfDataArray[n];
                                }
                            }
                            if (sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum && !sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                mixedData = new MixedData(autoSpectrumDataArray.Length, autoSpectrumLabels, autoSpectrumDataArray[0].Size, crossSpectrumDataArray.Length, crossSpectrumLabels, crossSpectrumDataArray[0].Size, frfDataArray.Length, frfLabels, frfDataArray[0].Size, 0, null, 0, 0, null, 0);
                                for (n = 0; n < autoSpectrumDataArray.Length; n++)
                                {
                                    mixedData.autoSpectrumDatas[n] = autoSpectrumDataArray[n];
                                }
                                for (n = 0; n < crossSpectrumDataArray.Length; n++)
                                {
                                    mixedData.crossSpectrumDatas[n] = crossSpectrumDataArray[n];
                                }
                                for (n = 0; n < frfDataArray.Length; n++)
                                {
                                    mixedData.frfDatas[n] = frfDataArray[n];
                                }
                            }
                            if (!sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum && sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                mixedData = new MixedData(autoSpectrumDataArray.Length, autoSpectrumLabels, autoSpectrumDataArray[0].Size, 0, null, 0, frfDataArray.Length, frfLabels, frfDataArray[0].Size, coherenceDataArray.Length, coherenceLabels, coherenceDataArray[0].Size, 0, null, 0);
                                for (n = 0; n < autoSpectrumDataArray.Length; n++)
                                {
                                    mixedData.autoSpectrumDatas[n] = autoSpectrumDataArray[n];
                                }
                                for (n = 0; n < frfDataArray.Length; n++)
                                {
                                    mixedData.frfDatas[n] = frfDataArray[n];
                                }
                                for (n = 0; n < coherenceDataArray.Length; n++)
                                {
                                    mixedData.coherenceDatas[n] = coherenceDataArray[n];
                                }
                            }
                            if (sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum && sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                mixedData = new MixedData(autoSpectrumDataArray.Length, autoSpectrumLabels, autoSpectrumDataArray[0].Size, crossSpectrumDataArray.Length, crossSpectrumLabels, crossSpectrumDataArray[0].Size, frfDataArray.Length, frfLabels, frfDataArray[0].Size, coherenceDataArray.Length, coherenceLabels, coherenceDataArray[0].Size, 0, null, 0);
                                for (n = 0; n < autoSpectrumDataArray.Length; n++)
                                {
                                    mixedData.autoSpectrumDatas[n] = autoSpectrumDataArray[n];
                                }
                                for (n = 0; n < crossSpectrumDataArray.Length; n++)
                                {
                                    mixedData.crossSpectrumDatas[n] = crossSpectrumDataArray[n];
                                }
                                for (n = 0; n < frfDataArray.Length; n++)
                                {
                                    mixedData.frfDatas[n] = frfDataArray[n];
                                }
                                for (n = 0; n < coherenceDataArray.Length; n++)
                                {
                                    mixedData.coherenceDatas[n] = coherenceDataArray[n];
                                }
                            }
                            // settingsXSerializer is reused for result types; here it serialises
                            // MixedData.
                            settingsXSerializer = new XmlSerializer(typeof(MixedData));
                            using (StreamWriter file = new StreamWriter(dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Results.xml", false))
                            {
                                settingsXSerializer.Serialize(file, mixedData);
                            }
                            break;
                        case ResultFileFormatTypes.CSV:
                            //
                            // Taking the RESULT file name - CSV - Begin
                            // ==========================================
                            //
                            StreamWriter writerResponse;
                            string respBuff = "";
                            string respStr = "";
                            // CSV output writes up to four files sharing one timestamp: Spectra,
                            // Cross-spectra if enabled, FRFs, and Coherences if enabled.
                            writerResponse = new StreamWriter(dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Spectra.csv");
                            respStr = "Name";
                            for (i = 0; i < autoSpectrumDataArray.Length; i++)
                            {
                                respStr += "," + autoSpectrumDataArray[i].Name;
                            }
                            writerResponse.WriteLine(respStr);
                            respStr = "Comment1";
                            for (i = 0; i < autoSpectrumDataArray.Length; i++)
                            {
                                respStr += "," + autoSpectrumDataArray[i].Comment1;
                            }
                            writerResponse.WriteLine(respStr);
                            respStr = "Comment2";
                            for (i = 0; i < autoSpectrumDataArray.Length; i++)
                            {
                                respStr += "," + autoSpectrumDataArray[i].Comment2;
                            }
                            writerResponse.WriteLine(respStr);
                            writerResponse.WriteLine();
                            respStr = "Frequency [Hz]";
                            for (i = 0; i < autoSpectrumDataArray.Length; i++)
                            {
                                respBuff = autoSpectrumDataArray[i].Comment2.Replace("Autospectrum - Power [", "").Replace("]", "");
                                respStr += ",Amplitude [" + respBuff + "]";
                            }
                            writerResponse.WriteLine(respStr);
                            for (i = 0; i < frequencyDoubleList.Count; i++)
                            {
                                respStr = frequencyDoubleList[i].ToString();
                                for (j = 0; j < autoSpectrumDataArray.Length; j++)
                                {
                                    respStr += "," + autoSpectrumDataArray[j].Amplitude[i].ToString();
                                }
                                writerResponse.WriteLine(respStr);
                            }
                            writerResponse.Flush();
                            writerResponse.Close();
                            writerResponse = null;

                            // The cross-spectra CSV uses four columns per pair, like the
                            // phase-assigned file.
                            if (sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum)
                            {
                                writerResponse = new StreamWriter(dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Cross-spectra.csv");
                                respStr = "Name";
                                for (n = 0; n < crossSpectrumDataArray.Length; n++)
                                {
                                    respStr += "," + crossSpectrumDataArray[n].Name + ",,,";
                                }
                                writerResponse.WriteLine(respStr);
                                respStr = "Comment1";
                                for (n = 0; n < crossSpectrumDataArray.Length; n++)
                                {
                                    respStr += "," + crossSpectrumDataArray[n].Comment1 + ",,,";
                                }
                                writerResponse.WriteLine(respStr);
                                respStr = "Comment2";
                                for (n = 0; n < crossSpectrumDataArray.Length; n++)
                                {
                                    respStr += "," + crossSpectrumDataArray[n].Comment2 + ",,,";
                                }
                                writerResponse.WriteLine(respStr);
                                writerResponse.WriteLine();
                                respStr = "Frequency [Hz]";
                                for (n = 0; n < crossSpectrumDataArray.Length; n++)
                                {
                                    // The unit header comes from the possibly converted Comment2:
                                    // Cross-spectrum - [m.N] gives m.N.
                                    respBuff = crossSpectrumDataArray[n].Comment2.Replace("Cross-spectrum - [", "").Replace("]", "");
                                    respStr += ",Real [" + respBuff + "]";
                                    respStr += ",Imaginary [" + respBuff + "]";
                                    respStr += ",Amplitude [" + respBuff + "]";
                                    respStr += ",Phase [degrees]";
                                }
                                writerResponse.WriteLine(respStr);
                                for (i = 0; i < frequencyDoubleList.Count; i++)
                                {
                                    respStr = frequencyDoubleList[i].ToString();
                                    for (n = 0; n < crossSpectrumDataArray.Length; n++)
                                    {
                                        respStr += "," + crossSpectrumDataArray[n].Real[i].ToString();
                                        respStr += "," + crossSpectrumDataArray[n].Imaginary[i].ToString();
                                        respStr += "," + crossSpectrumDataArray[n].GetAmplitude(i).ToString();
                                        respStr += "," + crossSpectrumDataArray[n].GetPhase(i, true).ToString();
                                    }
                                    writerResponse.WriteLine(respStr);
                                }
                                writerResponse.Flush();
                                writerResponse.Close();
                                writerResponse = null;
                            }

                            // FRF CSV: Real, Imaginary, Amplitude and Phase in degrees for each
                            // pair.
                            writerResponse = new StreamWriter(dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - FRFs.csv");
                            respStr = "Name";
                            for (n = 0; n < frfDataArray.Length; n++)
                            {
                                respStr += "," + frfDataArray[n].Name + ",,,";
                            }
                            writerResponse.WriteLine(respStr);
                            respStr = "Comment1";
                            for (n = 0; n < frfDataArray.Length; n++)
                            {
                                respStr += "," + frfDataArray[n].Comment1 + ",,,";
                            }
                            writerResponse.WriteLine(respStr);
                            respStr = "Comment2";
                            for (n = 0; n < frfDataArray.Length; n++)
                            {
                                respStr += "," + frfDataArray[n].Comment2 + ",,,";
                            }
                            writerResponse.WriteLine(respStr);
                            writerResponse.WriteLine();
                            respStr = "Frequency [Hz]";
                            for (n = 0; n < frfDataArray.Length; n++)
                            {
                                // FRF - [(m/s)/N] gives (m/s)/N in each column header.
                                respBuff = frfDataArray[n].Comment2.Replace("FRF - [", "").Replace("]", "");
                                respStr += ",Real [" + respBuff + "]";
                                respStr += ",Imaginary [" + respBuff + "]";
                                respStr += ",Amplitude [" + respBuff + "]";
                                respStr += ",Phase [degrees]";
                            }
                            writerResponse.WriteLine(respStr);
                            for (i = 0; i < frequencyDoubleList.Count; i++)
                            {
                                respStr = frequencyDoubleList[i].ToString();
                                for (n = 0; n < frfDataArray.Length; n++)
                                {
                                    respStr += "," + frfDataArray[n].Real[i].ToString();
                                    respStr += "," + frfDataArray[n].Imaginary[i].ToString();
                                    respStr += "," + frfDataArray[n].GetAmplitude(i).ToString();
                                    respStr += "," + frfDataArray[n].GetPhase(i, true).ToString();
                                }
                                writerResponse.WriteLine(respStr);
                            }
                            writerResponse.Flush();
                            writerResponse.Close();
                            writerResponse = null;

                            if (sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                // The coherence CSV has one Value column per pair. Its unit text
                                // is empty because the label is Coherence - [].
                                writerResponse = new StreamWriter(dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Coherences.csv");
                                respStr = "Name";
                                for (n = 0; n < coherenceDataArray.Length; n++)
                                {
                                    respStr += "," + coherenceDataArray[n].Name;
                                }
                                writerResponse.WriteLine(respStr);
                                respStr = "Comment1";
                                for (n = 0; n < coherenceDataArray.Length; n++)
                                {
                                    respStr += "," + coherenceDataArray[n].Comment1;
                                }
                                writerResponse.WriteLine(respStr);
                                respStr = "Comment2";
                                for (n = 0; n < coherenceDataArray.Length; n++)
                                {
                                    respStr += "," + coherenceDataArray[n].Comment2;
                                }
                                writerResponse.WriteLine(respStr);
                                writerResponse.WriteLine();
                                respStr = "Frequency [Hz]";
                                for (n = 0; n < coherenceDataArray.Length; n++)
                                {
                                    respBuff = coherenceDataArray[n].Comment2.Replace("Coherence - [", "").Replace("]", "");
                                    respStr += ",Value [" + respBuff + "]";
                                }
                                writerResponse.WriteLine(respStr);
                                for (i = 0; i < frequencyDoubleList.Count; i++)
                                {
                                    respStr = frequencyDoubleList[i].ToString();
                                    for (n = 0; n < coherenceDataArray.Length; n++)
                                    {
                                        respStr += "," + coherenceDataArray[n].Value[i];
                                    }
                                    writerResponse.WriteLine(respStr);
                                }
                                writerResponse.Flush();
                                writerResponse.Close();
                                writerResponse = null;
                            }
                            //
                            //
                            // Taking the RESULT file name - CSV - End
                            //
                            //
                            break;
                        case ResultFileFormatTypes.MATLAB:
                            // MATLAB output mirrors the CSV set: one .mat file per result type,
                            // each starting with frequency and then holding one data_ variable per
                            // channel or pair.
                            Export.MatlabBinaryArray(frequencyDoubleList.ToArray(), "frequency", dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Spectra.mat", false);
                            for (n = 0; n < autoSpectrumDataArray.Length; n++)
                            {
                                Export.MatlabBinaryArray(autoSpectrumDataArray[n].Amplitude, "data_" + autoSpectrumDataArray[n].Name.Replace(" ", "_"), dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Spectra.mat", true);
                            }
                            if (sweptSineTestSettings.AnalysisFFTSettings.CalcCrossSpectrum)
                            {
                                Export.MatlabBinaryArray(frequencyDoubleList.ToArray(), "frequency", dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Cross-spectra.mat", false);
                                for (n = 0; n < crossSpectrumDataArray.Length; n++)
                                {
                                    // Complex vectors are rebuilt from the stored parts, one per
                                    // cross-spectrum pair.
                                    Vector<Complex> complex = Vector<Complex>.Build.Dense(frequencyDoubleList.Count);
                                    for (i = 0; i < frequencyDoubleList.Count; i++)
                                    {
                                        complex[i] = new Complex(crossSpectrumDataArray[n].Real[i], crossSpectrumDataArray[n].Imaginary[i]);
                                    }
                                    Export.MatlabBinaryArray(complex, "data_" + crossSpectrumDataArray[n].Name.Replace(" ", "_"), dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Cross-spectra.mat", true);
                                }
                            }
                            Export.MatlabBinaryArray(frequencyDoubleList.ToArray(), "frequency", dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - FRFs.mat", false);
                            for (n = 0; n < frfDataArray.Length; n++)
                            {
                                Vector<Complex> complex = Vector<Complex>.Build.Dense(frequencyDoubleList.Count);
                                for (i = 0; i < frequencyDoubleList.Count; i++)
                                {
                                    complex[i] = new Complex(frfDataArray[n].Real[i], frfDataArray[n].Imaginary[i]);
                                }
                                Export.MatlabBinaryArray(complex, "data_" + frfDataArray[n].Name.Replace(" ", "_"), dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - FRFs.mat", true);
                            }
                            if (sweptSineTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                Export.MatlabBinaryArray(frequencyDoubleList.ToArray(), "frequency", dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Coherences.mat", false);
                                for (n = 0; n < coherenceDataArray.Length; n++)
                                {
                                    Export.MatlabBinaryArray(coherenceDataArray[n].Value, "data_" + coherenceDataArray[n].Name.Replace(" ", "_"), dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Coherences.mat", true);
                                }
                            }
                            break;
                    }
                    break;

                //
                //
                // SWEPT SINE SYNTHESISED CONSTANT-PERCENTAGE-BANDWIDTH SPECTRA
                // ============================================================
                //
                //
                case MeasurementModeTypes.CPBSynthesis:
                    OnFeedback("PROCESS", "Calculating Synthesised CPBs...");
                    // CPB synthesis uses its own settings object. The sampling rate and averaging
                    // time are overwritten the same way as in the FFT modes.
                    sweptSineTestSettings.AnalysisCPBSynthesisSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
                    sweptSineTestSettings.AnalysisCPBSynthesisSettings.AveragingTime = (double)samples / (double)sweptSineTestSettings.AnalysisCPBSynthesisSettings.SamplingFrequency;
                    settingsXSerializer = new XmlSerializer(typeof(SweptSineTestSettings));
                    using (StreamWriter file = new StreamWriter(userAppDataPath + @"\Swept Sine Test Settings.xml", false))
                    {
                        settingsXSerializer.Serialize(file, sweptSineTestSettings);
                    }
                    // The processor receives each block through OnlineProcessing. Its results
                    // handler is attached only during the loop.
                    sweptsineCPBSynthesisProcessing = new CPBSynthesisProcessing(sweptSineTestSettings.AnalysisCPBSynthesisSettings, activeChannels.Count);
                    totalAverages = sweptsineCPBSynthesisProcessing.Settings.Averages;
                    sweptsineCPBSynthesisProcessing.ResultsUpdated += new CPBSynthesisProcessing.ResultsUpdatedEventHandler(SweptsineCPBSynthesisProcessing_ResultsUpdated);
                    signalWeightedMat = Matrix<double>.Build.Dense(sweptSineTestSettings.AnalysisCPBSynthesisSettings.BlockSize, activeChannels.Count);
                    // Block start frames come from Overlaping.Calculate_Offset with this mode's
                    // block size and overlap.
                    for (i = 1; i <= sweptSineTestSettings.AnalysisCPBSynthesisSettings.Averages; i++)
                    {
                        int startSample = Overlaping.Calculate_Offset(i, sweptSineTestSettings.AnalysisCPBSynthesisSettings.BlockSize, sweptSineTestSettings.AnalysisCPBSynthesisSettings.Overlap);
                        interleavedSamples = new float[activeChannels.Count * sweptSineTestSettings.AnalysisCPBSynthesisSettings.BlockSize];
                        // Example: 4 channels and start frame 8192 give byte 131072.
                        wav.Position = 4 * activeChannels.Count * startSample;
                        sample.Read(interleavedSamples, 0, activeChannels.Count * sweptSineTestSettings.AnalysisCPBSynthesisSettings.BlockSize);
                        for (k = 0; k < activeChannels.Count * sweptSineTestSettings.AnalysisCPBSynthesisSettings.BlockSize; k++)
                        {
                            int col = k % activeChannels.Count;
                            int row = k / activeChannels.Count;
                            signalWeightedMat[row, col] = interleavedSamples[k];
                        }
                        sweptsineCPBSynthesisProcessing.OnlineProcessing(signalWeightedMat);
                        // Progress reports the raw, weighted, CPB and weighted CPB spectra. The
                        // weighted CPB spectrum may be null, hence the null-conditional call.
                        OnCPBSynthesisProcessingResultsUpdated(i, sweptSineTestSettings.AnalysisCPBSynthesisSettings.Averages, (double)startSample / deviceCapabilities.SampleRate, 0, sweptsineCPBSynthesisProcessing.TimeAxis.ToArray(), sweptsineCPBSynthesisProcessing.CPBFrequencyAxis.ToArray(), sweptsineCPBSynthesisProcessing.TimeBlock.ToArray(), sweptsineCPBSynthesisProcessing.ResAutoSpectrum.ToArray(), sweptsineCPBSynthesisProcessing.ResWeightedAutoSpectrum.ToArray(), sweptsineCPBSynthesisProcessing.ResCPBAutoSpectrum.ToArray(), sweptsineCPBSynthesisProcessing.ResWeightedCPBAutoSpectrum?.ToArray());
                    }
                    sweptsineCPBSynthesisProcessing.ResultsUpdated -= new CPBSynthesisProcessing.ResultsUpdatedEventHandler(SweptsineCPBSynthesisProcessing_ResultsUpdated);

                    wav.Close();
                    wav.Dispose();
                    wav = null;

                    // The CPB axis is used whole; this mode applies no sweep-range band selection.
                    List<double> frequencyList_1 = new List<double>();
                    for (i = 0; i < sweptsineCPBSynthesisProcessing.CPBFrequencyAxis.Count; i++)
                    {
                        frequencyList_1.Add(sweptsineCPBSynthesisProcessing.CPBFrequencyAxis[i]);
                    }
                    // Suffix for the labels of pascal inputs. Linear gives " - L", the same suffix
                    // every other channel gets.
                    string weight = "";
                    switch (sweptSineTestSettings.AnalysisCPBSynthesisSettings.AcousticWeightingType)
                    {
                        case AcousticWeightingTypes.Linear:
                            weight = " - L";
                            break;
                        case AcousticWeightingTypes.A:
                            weight = " - A weighted";
                            break;
                        case AcousticWeightingTypes.B:
                            weight = " - B weighted";
                            break;
                        case AcousticWeightingTypes.C:
                            weight = " - C weighted";
                            break;
                        case AcousticWeightingTypes.D:
                            weight = " - D weighted";
                            break;
                    }
                    AutoSpectrumData[] autoSpectrumDataArray_1 = new AutoSpectrumData[activeChannels.Count];

                    n = 0;
                    for (i = 0; i < OutputChannels.Count; i++)
                    {
                        if (OutputChannels[i].IsActive && (OutputChannels[i].SignalType == GeneratorSignalType.Sweep))
                        {
                            autoSpectrumDataArray_1[n] = new AutoSpectrumData(OutputChannels[i].Name, frequencyList_1.ToArray());
                            autoSpectrumDataArray_1[n].Comment1 = "Swept Sine Test";
                            // Outputs are always labelled linear. Their unit is the sensitivity
                            // unit without /V, and it is not bracketed.
                            autoSpectrumDataArray_1[n].Comment2 = "CPB Synthesis Spectrum - Power [" + OutputChannels[i].SensitivityUnit.Replace("/V", "") + "^2] - L";
                            n++;
                        }
                    }
                    for (i = 0; i < InputChannels.Count; i++)
                    {
                        if (InputChannels[i].IsActive)
                        {
                            autoSpectrumDataArray_1[n] = new AutoSpectrumData(InputChannels[i].Name, frequencyList_1.ToArray());
                            autoSpectrumDataArray_1[n].Comment1 = "Swept Sine Test";
                            // Only an input whose unit is exactly Pa after dropping mV/ carries
                            // the weighting suffix; any other input is labelled " - L".
                            if (InputChannels[i].SensitivityUnit.Replace("mV/", "") == "Pa")
                            {
                                autoSpectrumDataArray_1[n].Comment2 = "CPB Synthesis Spectrum - Power [" + InputChannels[i].SensitivityUnit.Replace("mV/", "") + "^2]" + weight;
                            }
                            else
                            {
                                autoSpectrumDataArray_1[n].Comment2 = "CPB Synthesis Spectrum - Power [" + InputChannels[i].SensitivityUnit.Replace("mV/", "") + "^2] - L";
                            }
                            n++;
                        }
                    }
                    // With Linear weighting, every channel takes the plain CPB spectrum.
                    // Otherwise, channels whose label contains [Pa^2] take the weighted one.
                    // Example: an mV/Pa input with A weighting gets a label ending [Pa^2] - A
                    // weighted and the weighted column.
                    if (sweptSineTestSettings.AnalysisCPBSynthesisSettings.AcousticWeightingType == AcousticWeightingTypes.Linear)
                    {
                        for (k = 0; k < activeChannels.Count; k++)
                        {
                            autoSpectrumDataArray_1[k].Amplitude = sweptsineCPBSynthesisProcessing.ResCPBAutoSpectrum.Column(k).ToArray();
                        }
                    }
                    else
                    {
                        for (k = 0; k < activeChannels.Count; k++)
                        {
                            if (autoSpectrumDataArray_1[k].Comment2.Contains("[Pa^2]"))
                            {
                                autoSpectrumDataArray_1[k].Amplitude = sweptsineCPBSynthesisProcessing.ResWeightedCPBAutoSpectrum.Column(k).ToArray();
                            }
                            else
                            {
                                autoSpectrumDataArray_1[k].Amplitude = sweptsineCPBSynthesisProcessing.ResCPBAutoSpectrum.Column(k).ToArray();
                            }
                        }
                    }
                    double[,] autoSpectrumData_1 = new double[frequencyList_1.Count, autoSpectrumDataArray_1.Length];
                    for (j = 0; j < autoSpectrumDataArray_1.Length; j++)
                    {
                        for (i = 0; i < frequencyList_1.Count; i++)
                        {
                            autoSpectrumData_1[i, j] = autoSpectrumDataArray_1[j].Amplitude[i];
                        }
                    }
                    // Only the autospectrum slot is filled; the other slots are null.
                    OnTestResultsAvailable(frequencyList_1.ToArray(), autoSpectrumData_1, null, null, null, null);

                    dataFolder = applicationSettings.DataFolder;
                    if (!Directory.Exists(dataFolder)) Directory.CreateDirectory(dataFolder);
                    dateTime = DateTime.Now;
                    switch (sweptSineTestSettings.ResultFileFormatType)
                    {
                        case ResultFileFormatTypes.XML:
                            settingsXSerializer = new XmlSerializer(typeof(AutoSpectrumData[]));
                            // The XML name reads the clock again instead of using dateTime.
                            using (StreamWriter file = new StreamWriter(dataFolder + "\\Swept Sine Test - " + System.DateTime.Now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Results.xml", false))
                            {
                                settingsXSerializer.Serialize(file, autoSpectrumDataArray_1);
                            }
                            break;
                        case ResultFileFormatTypes.CSV:
                            //
                            // Taking the RESULT file name - CSV - Begin
                            // ==========================================
                            //
                            StreamWriter writerResponse;
                            string respBuff = "";
                            string respStr = "";
                            writerResponse = new StreamWriter(dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - CPB Synthesis Spectra.csv");
                            respStr = "Name";
                            for (i = 0; i < autoSpectrumDataArray_1.Length; i++)
                            {
                                respStr += "," + autoSpectrumDataArray_1[i].Name;
                            }
                            writerResponse.WriteLine(respStr);
                            respStr = "Comment1";
                            for (i = 0; i < autoSpectrumDataArray_1.Length; i++)
                            {
                                respStr += "," + autoSpectrumDataArray_1[i].Comment1;
                            }
                            writerResponse.WriteLine(respStr);
                            respStr = "Comment2";
                            for (i = 0; i < autoSpectrumDataArray_1.Length; i++)
                            {
                                respStr += "," + autoSpectrumDataArray_1[i].Comment2;
                            }
                            writerResponse.WriteLine(respStr);
                            writerResponse.WriteLine();
                            respStr = "Frequency [Hz]";
                            for (i = 0; i < autoSpectrumDataArray_1.Length; i++)
                            {
                                // Strips the prefix and either "] - L" or "]" plus the weighting
                                // suffix, so CPB Synthesis Spectrum - Power [Pa^2] - A weighted
                                // yields Pa^2.
                                respBuff = autoSpectrumDataArray_1[i].Comment2.Replace("CPB Synthesis Spectrum - Power [", "").Replace("] - L", "").Replace("]" + weight, "");
                                respStr += ",Amplitude [" + respBuff + "]";
                            }
                            writerResponse.WriteLine(respStr);
                            for (i = 0; i < frequencyList_1.Count; i++)
                            {
                                respStr = frequencyList_1[i].ToString();
                                for (j = 0; j < autoSpectrumDataArray_1.Length; j++)
                                {
                                    respStr += "," + autoSpectrumDataArray_1[j].Amplitude[i].ToString();
                                }
                                writerResponse.WriteLine(respStr);
                            }
                            writerResponse.Flush();
                            writerResponse.Close();
                            writerResponse = null;
                            //
                            //
                            // Taking the RESULT file name - CSV - End
                            //
                            //
                            break;
                        case ResultFileFormatTypes.MATLAB:
                            Export.MatlabBinaryArray(frequencyList_1.ToArray(), "frequency", dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - CPB Synthesis Spectra.mat", false);
                            for (j = 0; j < autoSpectrumDataArray_1.Length; j++)
                            {
                                Export.MatlabBinaryArray(autoSpectrumDataArray_1[j].Amplitude, "data_" + autoSpectrumDataArray_1[j].Name.Replace(" ", "_"), dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - CPB Synthesis Spectra.mat", true);
                            }
                            break;
                    }
                    break;

                //
                //
                // SWEPT SINE STANDARDISED CONSTANT-PERCENTAGE-BANDWIDTH SPECTRA
                // =============================================================
                //
                //
                case MeasurementModeTypes.CPB:
                    // Standardized CPB keeps the sampling frequency from its own settings. Only
                    // the averaging time is derived from the merged frame count.
                    OnFeedback("PROCESS", "Calculating Standardized CPBs...");
                    sweptSineTestSettings.AnalysisCPBSettings.AveragingTime = (double)samples / (double)sweptSineTestSettings.AnalysisCPBSettings.SamplingFrequency;
                    settingsXSerializer = new XmlSerializer(typeof(SweptSineTestSettings));
                    using (StreamWriter file = new StreamWriter(userAppDataPath + @"\Swept Sine Test Settings.xml", false))
                    {
                        settingsXSerializer.Serialize(file, sweptSineTestSettings);
                    }
                    // The processor exposes a settling time per band filter, and index 0 is
                    // checked first against the test length.
                    sweptsineCPBProcessing = new CPBProcessing(sweptSineTestSettings.AnalysisCPBSettings, activeChannels.Count);
                    // When settling data is skipped and the test is shorter than the first band's
                    // settling time, the mode stops with advice instead of processing.
                    if (sweptSineTestSettings.AnalysisCPBSettings.SkipFiltersSettlingData)
                    {
                        if (sweptsineCPBProcessing.FiltersSettlingTime[0] > sweptSineTestSettings.AnalysisCPBSettings.AveragingTime)
                        {
                            int ind = -1;
                            // Finds the first band whose settling time plus one 4096-frame block
                            // fits in the test. Example: 10 s at 48000 Hz with settling times 15,
                            // 8 and 4 s: band 0 needs 15.085 s, band 1 needs 8.085 s and fits, so
                            // band 1's frequency is suggested.
                            for (i = 0; i < sweptsineCPBProcessing.FiltersSettlingTime.Length; i++)
                            {
                                if ((sweptsineCPBProcessing.FiltersSettlingTime[i] + 4096.0 / sweptSineTestSettings.AnalysisCPBSettings.SamplingFrequency) <= sweptSineTestSettings.AnalysisCPBSettings.AveragingTime)
                                {
                                    ind = i;
                                    break;
                                }
                            }
                            // If no band fits, the user is told to lengthen the test or include
                            // the settling data.
                            if (ind == -1)
                            {
                                OnFeedback("ERROR", "The test duration is too short to settle the nth octave band filters.");
                                OnFeedback("ERROR", "You should increase the test duration or include the filters settling data in the calculation.");
                            }
                            else
                            {
                                OnFeedback("ERROR", "The test duration is too short to settle the first nth octave band filter.");
                                OnFeedback("ERROR", "You should increase the test duration, or increase the low frequency value to " + sweptsineCPBProcessing.FrequencyAxis[ind].ToString() + " Hz or include the filters settling data in the calculation.");
                            }
                            OnFeedback("ERROR", "Operation canceled.");
                            // The processor is freed and the reader closed before break leaves
                            // this case, so no results are produced.
                            sweptsineCPBProcessing.Free();
                            wav.Close();
                            wav.Dispose();
                            wav = null;
                            break;
                        }
                    }
                    sweptsineCPBProcessing.ResultsUpdated += new CPBProcessing.ResultsUpdatedEventHandler(SweptsineCPBProcessing_ResultsUpdated);
                    sweptsineCPBProcessing.WaitingSettling += new CPBProcessing.WaitingSettlingEventHandler(SweptsineCPBProcessing_WaitingSettling);
                    // The file is processed in fixed 4096-frame blocks. count is the whole number
                    // of blocks, so leftover frames are not processed. Example: 100000 frames give
                    // 24 blocks, or 98304 frames, and 1696 remain.
                    int offset = 4096;
                    int count = (int)(samples / offset);
                    signalWeightedMat = Matrix<double>.Build.Dense(offset, activeChannels.Count);
                    // No Position is set, because the reader was opened at the start of the data
                    // and nothing has been read from it. The blocks therefore follow one another
                    // in order.
                    for (i = 0; i < count; i++)
                    {
                        interleavedSamples = new float[activeChannels.Count * offset];
                        sample.Read(interleavedSamples, 0, activeChannels.Count * offset);
                        for (k = 0; k < activeChannels.Count * offset; k++)
                        {
                            int col = k % activeChannels.Count;
                            int row = k / activeChannels.Count;
                            signalWeightedMat[row, col] = interleavedSamples[k];
                        }
                        // Weighting is applied to a copy, and that copy is what Processing
                        // receives.
                        Matrix<double> signalWeightedMatReduced = signalWeightedMat.Clone();
                        switch (sweptSineTestSettings.AnalysisCPBSettings.AcousticWeightingType)
                        {
                            case AcousticWeightingTypes.Linear:
                                //
                                // Do nothing.
                                //
                                break;
                            // Only inputs whose sensitivity unit contains Pa are weighted; outputs
                            // and other inputs pass unchanged. The second argument is true only
                            // for the first block (i == 0).
                            case AcousticWeightingTypes.A:
                                // Weighting starts after the output columns. Input column j maps
                                // to active input j - outputs, whose key is its 1-based channel
                                // number.
                                for (j = activeOutputs.Count; j < activeChannels.Count; j++)
                                {
                                    // The test uses Contains, so any unit text containing Pa
                                    // qualifies, whereas the labels below require the unit to be
                                    // exactly Pa.
                                    if (InputChannels[activeInputs.ElementAt(j - activeOutputs.Count).Key - 1].SensitivityUnit.Contains("Pa"))
                                    {
                                        // The weighted column replaces the original column in the
                                        // copy.
                                        Vector<double> a = AcousticWeigthing.AWeighting(signalWeightedMatReduced.Column(j), i == 0, sweptSineTestSettings.AnalysisCPBSettings.SamplingFrequency);
                                        signalWeightedMatReduced.SetColumn(j, a);
                                    }
                                }
                                break;
                            // B weighting uses the same column mapping, Pa test and first-block
                            // flag.
                            case AcousticWeightingTypes.B:
                                for (j = activeOutputs.Count; j < activeChannels.Count; j++)
                                {
                                    if (InputChannels[activeInputs.ElementAt(j - activeOutputs.Count).Key - 1].SensitivityUnit.Contains("Pa"))
                                    {
                                        Vector<double> b = AcousticWeigthing.BWeighting(signalWeightedMatReduced.Column(j), i == 0, sweptSineTestSettings.AnalysisCPBSettings.SamplingFrequency);
                                        signalWeightedMatReduced.SetColumn(j, b);
                                    }
                                }
                                break;
                            // C weighting follows the same pattern.
                            case AcousticWeightingTypes.C:
                                for (j = activeOutputs.Count; j < activeChannels.Count; j++)
                                {
                                    if (InputChannels[activeInputs.ElementAt(j - activeOutputs.Count).Key - 1].SensitivityUnit.Contains("Pa"))
                                    {
                                        Vector<double> c = AcousticWeigthing.CWeighting(signalWeightedMatReduced.Column(j), i == 0, sweptSineTestSettings.AnalysisCPBSettings.SamplingFrequency);
                                        signalWeightedMatReduced.SetColumn(j, c);
                                    }
                                }
                                break;
                            // D weighting follows the same pattern.
                            case AcousticWeightingTypes.D:
                                for (j = activeOutputs.Count; j < activeChannels.Count; j++)
                                {
                                    if (InputChannels[activeInputs.ElementAt(j - activeOutputs.Count).Key - 1].SensitivityUnit.Contains("Pa"))
                                    {
                                        Vector<double> d = AcousticWeigthing.DWeighting(signalWeightedMatReduced.Column(j), i == 0, sweptSineTestSettings.AnalysisCPBSettings.SamplingFrequency);
                                        signalWeightedMatReduced.SetColumn(j, d);
                                    }
                                }
                                break;
                        }
                        // Processing receives one 4096-frame block per call, and progress reports
                        // the processor's own average number.
                        sweptsineCPBProcessing.Processing(signalWeightedMatReduced);
                        OnCPBProcessingResultsUpdated(sweptsineCPBProcessing.CurrentAverageNumber, 0, 0, 0, sweptsineCPBProcessing.FrequencyAxis.ToArray(), sweptsineCPBProcessing.ResponseCPBSpectrum.ToArray());
                    }
                    // The handlers are removed, then the filter of the selected weighting is
                    // released by its Dispose call. Linear used no filter.
                    sweptsineCPBProcessing.WaitingSettling -= new CPBProcessing.WaitingSettlingEventHandler(SweptsineCPBProcessing_WaitingSettling);
                    sweptsineCPBProcessing.ResultsUpdated -= new CPBProcessing.ResultsUpdatedEventHandler(SweptsineCPBProcessing_ResultsUpdated);
                    switch (sweptSineTestSettings.AnalysisCPBSettings.AcousticWeightingType)
                    {
                        case AcousticWeightingTypes.Linear:
                            //
                            // Do nothing.
                            //
                            break;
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
                    // The processing resources are released with Free after the last block.
                    sweptsineCPBProcessing.Free();

                    wav.Close();
                    wav.Dispose();
                    wav = null;

                    // The whole CPB axis is kept, with no sweep-range selection.
                    List<double> frequencyList_2 = new List<double>();
                    for (i = 0; i < sweptsineCPBProcessing.FrequencyAxis.Count; i++)
                    {
                        frequencyList_2.Add(sweptsineCPBProcessing.FrequencyAxis[i]);
                    }
                    // weight, declared in the synthesis section, is set again from this mode's
                    // weighting type.
                    weight = "";
                    switch (sweptSineTestSettings.AnalysisCPBSettings.AcousticWeightingType)
                    {
                        case AcousticWeightingTypes.Linear:
                            weight = " - L";
                            break;
                        case AcousticWeightingTypes.A:
                            weight = " - A weighted";
                            break;
                        case AcousticWeightingTypes.B:
                            weight = " - B weighted";
                            break;
                        case AcousticWeightingTypes.C:
                            weight = " - C weighted";
                            break;
                        case AcousticWeightingTypes.D:
                            weight = " - D weighted";
                            break;
                    }
                    AutoSpectrumData[] autoSpectrumDataArray_2 = new AutoSpectrumData[activeChannels.Count];

                    n = 0;
                    for (i = 0; i < OutputChannels.Count; i++)
                    {
                        if (OutputChannels[i].IsActive && (OutputChannels[i].SignalType == GeneratorSignalType.Sweep))
                        {
                            autoSpectrumDataArray_2[n] = new AutoSpectrumData(OutputChannels[i].Name, frequencyList_2.ToArray());
                            autoSpectrumDataArray_2[n].Comment1 = "Swept Sine Test";
                            // Outputs are labelled linear, whatever weighting was chosen.
                            autoSpectrumDataArray_2[n].Comment2 = "CPB Standardized Spectrum - Power [" + OutputChannels[i].SensitivityUnit.Replace("/V", "") + "^2] - L";
                            n++;
                        }
                    }
                    for (i = 0; i < InputChannels.Count; i++)
                    {
                        if (InputChannels[i].IsActive)
                        {
                            autoSpectrumDataArray_2[n] = new AutoSpectrumData(InputChannels[i].Name, frequencyList_2.ToArray());
                            autoSpectrumDataArray_2[n].Comment1 = "Swept Sine Test";
                            // Pa inputs carry the weighting suffix. The weighting itself was
                            // applied to their samples before Processing.
                            if (InputChannels[i].SensitivityUnit.Replace("mV/", "") == "Pa")
                            {
                                autoSpectrumDataArray_2[n].Comment2 = "CPB Standardized Spectrum - Power [" + InputChannels[i].SensitivityUnit.Replace("mV/", "") + "^2]" + weight;
                            }
                            else
                            {
                                autoSpectrumDataArray_2[n].Comment2 = "CPB Standardized Spectrum - Power [" + InputChannels[i].SensitivityUnit.Replace("mV/", "") + "^2] - L";
                            }
                            n++;
                        }
                    }
                    // Every channel takes its ResponseCPBSpectrum column in merged order, since
                    // any weighting happened before Processing.
                    for (k = 0; k < activeChannels.Count; k++)
                    {
                        autoSpectrumDataArray_2[k].Amplitude = sweptsineCPBProcessing.ResponseCPBSpectrum.Column(k).ToArray();
                    }
                    double[,] autoSpectrumData_3 = new double[frequencyList_2.Count, autoSpectrumDataArray_2.Length];
                    for (j = 0; j < autoSpectrumDataArray_2.Length; j++)
                    {
                        for (i = 0; i < frequencyList_2.Count; i++)
                        {
                            autoSpectrumData_3[i, j] = autoSpectrumDataArray_2[j].Amplitude[i];
                        }
                    }
                    OnTestResultsAvailable(frequencyList_2.ToArray(), autoSpectrumData_3, null, null, null, null);

                    dataFolder = applicationSettings.DataFolder;
                    if (!Directory.Exists(dataFolder)) Directory.CreateDirectory(dataFolder);
                    dateTime = DateTime.Now;
                    switch (sweptSineTestSettings.ResultFileFormatType)
                    {
                        case ResultFileFormatTypes.XML:
                            // XML output serialises the whole AutoSpectrumData array, with a
                            // timestamp read from the clock again.
                            settingsXSerializer = new XmlSerializer(typeof(AutoSpectrumData[]));
                            using (StreamWriter file = new StreamWriter(dataFolder + "\\Swept Sine Test - " + System.DateTime.Now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - Results.xml", false))
                            {
                                settingsXSerializer.Serialize(file, autoSpectrumDataArray_2);
                            }
                            break;
                        case ResultFileFormatTypes.CSV:
                            //
                            // Taking the RESULT file name - CSV - Begin
                            // ==========================================
                            //
                            StreamWriter writerResponse;
                            string respBuff = "";
                            string respStr = "";
                            writerResponse = new StreamWriter(dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - CPB Standardized Spectra.csv");
                            respStr = "Name";
                            for (i = 0; i < autoSpectrumDataArray_2.Length; i++)
                            {
                                respStr += "," + autoSpectrumDataArray_2[i].Name;
                            }
                            writerResponse.WriteLine(respStr);
                            respStr = "Comment1";
                            for (i = 0; i < autoSpectrumDataArray_2.Length; i++)
                            {
                                respStr += "," + autoSpectrumDataArray_2[i].Comment1;
                            }
                            writerResponse.WriteLine(respStr);
                            respStr = "Comment2";
                            for (i = 0; i < autoSpectrumDataArray_2.Length; i++)
                            {
                                respStr += "," + autoSpectrumDataArray_2[i].Comment2;
                            }
                            writerResponse.WriteLine(respStr);
                            writerResponse.WriteLine();
                            respStr = "Frequency [Hz]";
                            for (i = 0; i < autoSpectrumDataArray_2.Length; i++)
                            {
                                // Removes the prefix and the suffix, leaving only the power unit
                                // for the Amplitude header.
                                respBuff = autoSpectrumDataArray_2[i].Comment2.Replace("CPB Standardized Spectrum - Power [", "").Replace("] - L", "").Replace("]" + weight, "");
                                respStr += ",Amplitude [" + respBuff + "]";
                            }
                            writerResponse.WriteLine(respStr);
                            for (i = 0; i < frequencyList_2.Count; i++)
                            {
                                respStr = frequencyList_2[i].ToString();
                                for (j = 0; j < autoSpectrumDataArray_2.Length; j++)
                                {
                                    respStr += "," + autoSpectrumDataArray_2[j].Amplitude[i].ToString();
                                }
                                writerResponse.WriteLine(respStr);
                            }
                            writerResponse.Flush();
                            writerResponse.Close();
                            writerResponse = null;
                            //
                            //
                            // Taking the RESULT file name - CSV - End
                            //
                            //
                            break;
                        case ResultFileFormatTypes.MATLAB:
                            // Same MATLAB pattern: frequency first, then one data_ vector per
                            // channel in the same file.
                            Export.MatlabBinaryArray(frequencyList_2.ToArray(), "frequency", dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - CPB Standardized Spectra.mat", false);
                            for (j = 0; j < autoSpectrumDataArray_2.Length; j++)
                            {
                                Export.MatlabBinaryArray(autoSpectrumDataArray_2[j].Amplitude, "data_" + autoSpectrumDataArray_2[j].Name.Replace(" ", "_"), dataFolder + "\\Swept Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + sweptSineTestSettings.Filename + " - CPB Standardized Spectra.mat", true);
                            }
                            break;
                    }
                    break;
            }
        }
    }
}
