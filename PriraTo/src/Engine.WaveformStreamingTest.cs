/*
 * Runs a complete waveform streaming test, in this order: keep only streaming outputs active,
 * prepare and check their generator files, play them through an ASIO device while recording the
 * inputs, then remove device and measured latencies from the recordings. Recorded inputs first go
 * to temporary WAV files. The optional time-data recording then becomes a WAV, HDF5 or MATLAB
 * file. The working inputs are merged with the scaled output signals into one interleaved file,
 * outputs first. That combined file is cut into blocks and fed to an FFT, CPB-synthesis or
 * standardized-CPB processor chosen by the measurement mode. Results are converted by the
 * application's integrate/differentiate setting, raised as events and saved as XML, CSV or MATLAB
 * files.
 */
using System;
using System.Threading;
using System.Management;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Numerics;
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SignalProcessing;
using SignalProcessing.Library;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using Hdf5DotNetTools;
using HDF.PInvoke;
using System.Windows.Forms;
using System.Collections;

namespace PriraTo
{
    #region Engine

    public partial class Engine : IDisposable
    {
        #region Methods

        /// <summary>
        /// Takes its whole configuration from the settings object and returns nothing. Every
        /// failure is reported through OnFeedback with an ERROR tag and ends the method with
        /// return, so later stages never run on a failed setup. The settings object is also written
        /// to: the analysis settings get the sampling frequency, the averaging time and the couple
        /// list filled in, and are then serialized to the user's settings XML before processing
        /// starts.
        /// </summary>
        void WaveformStreamingTest(WaveformStreamingTestSettings waveformStreamingTestSettings)
        {
            // Only streaming outputs take part: every other output has its active flag cleared
            // before PrepareGenerators runs.
            for (int i = 0; i < OutputChannels.Count; i++)
            {
                if (OutputChannels[i].SignalType != GeneratorSignalType.WaveformStreaming) OutputChannels[i].IsActive = false;
            }
            // PrepareGenerators returns one GenResult per output channel, in OutputChannels order,
            // so results[i] always describes OutputChannels[i]. The checks below, the duration
            // loop, the latency references and the concatenation all index results by output
            // position. Every later loop that opens a generated file skips entries whose result
            // string is empty.
            GenResult[] results = PrepareGenerators(waveformStreamingTestSettings.ApplyEqualization);
            
            // Check gen results
            for (int i = 0; i < OutputChannels.Count; i++)
            {
                // Inactive outputs are not checked at all, so their result entries can hold
                // anything; only an active output can cancel the test here.
                if (OutputChannels[i].IsActive == true)
                {
                    // A missing EQ file is checked first and cancels the test before the
                    // generation result of that channel is looked at, and before any device,
                    // thread or file is opened.
                    if (results[i].eqfound == false)
                    {
                        // The channel is named by its Name in this message but by its 1-based
                        // position in the messages below.
                        OnFeedback("ERROR", "The EQ file for " + OutputChannels[i].Name + " doesn't exist.");
                        OnFeedback("ERROR", "Operation canceled.");
                        return;
                    }
                    // For a failed generation the result string decides the report. A path ending
                    // in .wav means a file exists, so the peak decides between an over-range
                    // message and a plain error. Any other text is treated as the error message
                    // itself and printed as is.
                    if (results[i].succeed == false)
                    {
                        if (results[i].result.EndsWith(".wav"))
                        {
                            // In the .wav case, any nonzero peak is reported as exceeding VMax.
                            // The peak is stored relative to VMax, so the printed voltage is peak
                            // times VMax. Example: a peak of 1.25 with VMax 10 prints 12.50 V.
                            if (results[i].peak != 0)
                            {
                                // (i + 1) turns the 0-based list position into the channel number
                                // the user sees, so OutputChannels[0] is reported as Output
                                // Channel 1.
                                OnFeedback("ERROR", "The output (Output Channel " + (i + 1).ToString() + ") signal maximum peak value is " + (results[i].peak * OutputChannels[i].VMax).ToString("0.00") + " V. It exceeds " + OutputChannels[i].VMax.ToString() + " V.");
                                OnFeedback("ERROR", "You should reduce the gain of this output signal and/or check the equalization results.");
                                OnFeedback("ERROR", "Operation canceled.");
                                return;
                            }
                            else
                            {
                                OnFeedback("ERROR", "Error with Output Channel " + (i + 1).ToString() + ":");
                                OnFeedback("ERROR", results[i].result);
                                OnFeedback("ERROR", "Operation canceled.");
                                return;
                            }
                        }
                        else
                        {
                            // Without a .wav result the over-range test is peak > 1, i.e. above
                            // full scale. A peak of exactly 1 or less takes the generic error
                            // branch instead.
                            if (results[i].peak > 1)
                            {
                                OnFeedback("ERROR", "The output (Output Channel " + (i + 1).ToString() + ") signal maximum peak value is " + (results[i].peak * OutputChannels[i].VMax).ToString("0.00") + " V. It exceeds " + OutputChannels[i].VMax.ToString() + " V.");
                                OnFeedback("ERROR", "You should reduce the level of this output signal and/or check the equalization results.");
                                OnFeedback("ERROR", "Operation canceled.");
                            }
                            else
                            {
                                OnFeedback("ERROR", "Error with Output Channel " + (i + 1).ToString() + ":");
                                OnFeedback("ERROR", results[i].result);
                                OnFeedback("ERROR", "Operation canceled.");
                            }
                            // Both inner branches reach this single return, so any failed
                            // generation without a .wav file stops the test after its three
                            // messages.
                            return;
                        }
                    }
                }
            }

            //****************************************************
            // Calculate the test duration (based on signal files)
            //****************************************************
            WaveFileReader waveFileReader;
            // testDuration starts at 0, and 0 also marks "not yet set". The first generated file
            // sets it, and later files can only shorten it, so the test lasts as long as the
            // shortest generated signal.
            double testDuration = 0;
            long sampleCount;
            // Loops over results rather than OutputChannels. Inactive outputs with a non-empty
            // result string would still be opened here.
            for (int i = 0; i < results.Length; ++i)
            {
                // Only outputs with a generated file count. If none has one, testDuration stays 0
                // and only the buffer and latency margin added below remains.
                if (results[i].result != "")
                {
                    waveFileReader = new WaveFileReader(results[i].result);
                    if (testDuration == 0)
                    {
                        // Duration in seconds is frames divided by sample rate.
                        // WaveFileReader.SampleCount counts sample frames, so the file's channel
                        // count does not change the result. Example: 480000 frames at 48000 Hz
                        // give 10 s.
                        testDuration = waveFileReader.SampleCount / deviceCapabilities.SampleRate;
                    }
                    else
                    {
                        // Math.Min keeps the shortest file. Example: files of 10 s and 8 s give 8
                        // s, so the recording stops once the shorter signal is over, plus the
                        // margin below.
                        testDuration = Math.Min(testDuration, waveFileReader.SampleCount / deviceCapabilities.SampleRate);
                    }
                    // Each reader is closed and released inside the loop, so no handle on a
                    // generator file stays open into the playback stage.
                    waveFileReader.Close();
                    waveFileReader.Dispose();
                    waveFileReader = null;
                }
            }
            // The first loop cleared IsActive on every non-streaming output, so this finds the
            // first streaming output that stayed active. It returns -1 if there is none. The value
            // is later used directly as an index into results when an input has no reference
            // channel.
            int firstActiveOutputChannelIndex = OutputChannels.FindIndex(outputChannel => outputChannel.IsActive == true);
            // The recording runs longer than the signal by four device buffers plus the device's
            // input and output latencies. The latencies are given in milliseconds, hence the
            // division by 1000. Example: 512-sample buffers at 48000 Hz add 4*512/48000 ≈ 0.043 s,
            // and 5 ms + 5 ms of latency add 0.010 s more.
            testDuration += 4d * deviceCapabilities.BufferSize / deviceCapabilities.SampleRate +
                       deviceCapabilities.InputLatencyTime / 1000d + deviceCapabilities.OutputLatencyTime / 1000d;

            //*******************
            // Launch recording
            //*******************
            processDataThread = new Thread(this.processWaveformStreamingTestData);
            // timeSignalIn holds one device buffer per recorded channel (frames by all input
            // channels). timeSignalInFloat is a flat interleaved buffer sized for the active
            // inputs only. Both are shared fields, so they are allocated before the thread starts.
            timeSignalIn = new double[deviceCapabilities.BufferSize, InputChannels.Count];
            timeSignalInFloat = new float[activeInputs.Count * deviceCapabilities.BufferSize];
            // The circular buffer holds up to 1000 entries, each one float array.
            circularBufferIn = new CircularBuffer<float[]>((int)(1000));
            // The flag is set before Start, so the thread's running condition is already true when
            // it begins. It is cleared again once the timed loop ends.
            processDataThreadRunning = true;
            // The data thread is started before the ASIO device exists and runs until the flag is
            // cleared after playback. Everything it uses has to be allocated above this call.
            processDataThread.Start();

            //*********************
            // Generator playing
            //*********************
            asioOut = new AsioOut(SelectedDevice);
            // An offset of 0 makes the recorded channels begin at the driver's first input,
            // matching the recording width of InputChannels.Count set below.
            asioOut.InputChannelOffset = 0;

            // PREPARE RECORDING
            WaveFormat waveFormat;
            // Path of the working inputs file. The latency stage after playback reopens the same
            // fixed path, not this variable.
            string dataFileIn;
            // The `recording` field is a different flag from the settings' Recording property. It
            // controls only this working inputs file, which the latency-removal stage after
            // playback opens without checking the flag.
            if (recording == true)
            {
                // 32-bit IEEE float with one channel per active input. Every sample takes 4 bytes,
                // which is what the later byte offsets of the form 4 * channels * frames rely on.
                waveFormat = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);
                dataFileIn = userAppDataPath + @"\Working Data\Waveform Streaming Test - Inputs.wav";
                // The writer is a shared field. It is closed after playback under the same
                // `recording` condition.
                _writerIn = new WaveFileWriter(dataFileIn, waveFormat);
            }

            // PREPARE TIME DATA RECORDING
            string filename = "", filename_temp = "", folderName = "";
            // Optional time-data recording for the user. Whatever the final format, samples are
            // first written to a *_temp.wav file. The WAV, HDF5 or MATLAB result is produced from
            // that file after input latency removal.
            if (waveformStreamingTestSettings.Recording == true)
            {
                switch (waveformStreamingTestSettings.TimeDataRecordingSettings.RecordingFileFormatType)
                {
                    // For WAV only filename_temp is set and filename stays empty, because the
                    // final name is later made by removing _temp from the temporary path.
                    case RecordingFileFormatTypes.WAV:
                        folderName = applicationSettings.DataFolder;
                        // The data folder is created when missing, so the enumeration below never
                        // runs on a missing directory.
                        if (!Directory.Exists(folderName)) Directory.CreateDirectory(folderName);
                        if (waveformStreamingTestSettings.TimeDataRecordingSettings.AutoIncrementFilename == true)
                        {
                            int fileNameNumber = 0;
                            // Auto-increment scans the top level of the data folder for files
                            // named Filename_*.wav and picks one more than the highest number
                            // found.
                            IEnumerable<string> pathFileNames = Directory.EnumerateFiles(folderName, waveformStreamingTestSettings.TimeDataRecordingSettings.Filename + "_*.wav", SearchOption.TopDirectoryOnly);
                            foreach (string pathFileNameElement in pathFileNames)
                            {
                                // The number is taken after the last underscore, so underscores
                                // inside the base name do not matter. Example: Test_a_4.wav splits
                                // into Test, a and 4.wav, and the last part becomes 4.
                                string[] splitString = pathFileNameElement.Split(new string[] { "_" }, StringSplitOptions.None);
                                string splitElement = splitString[splitString.GetLength(0) - 1].Replace(".wav", "");
                                // A suffix that fails to parse yields 0, which still raises the
                                // counter to at least 1 through the >= test below.
                                Int32.TryParse(splitElement, out int fileNameNumberTemp);
                                // Keeps the running maximum plus one, whatever the enumeration
                                // order. Example: run_3.wav and run_7.wav give 8 in either order.
                                // With no matching file the number stays 0, giving run_0.wav.
                                if (fileNameNumberTemp >= fileNameNumber) fileNameNumber = fileNameNumberTemp + 1;
                            }
                            filename_temp = folderName + @"\" + waveformStreamingTestSettings.TimeDataRecordingSettings.Filename + "_" + fileNameNumber.ToString() + ".wav";
                        }
                        else
                        {
                            // Without auto-increment the base name is reused as is, so an earlier
                            // recording with the same name is overwritten when the final file is
                            // copied into place.
                            filename_temp = folderName + @"\" + waveformStreamingTestSettings.TimeDataRecordingSettings.Filename + ".wav";
                        }
                        // Turns the chosen name into its temporary form, for example run_8.wav
                        // into run_8_temp.wav. This is the file the recording writer opens.
                        filename_temp = filename_temp.Replace(".wav", "_temp.wav");
                        break;
                    // HDF5 numbers its files the same way, but against existing .h5 files. The
                    // final name goes in filename while the recording itself still targets a
                    // temporary WAV next to it.
                    case RecordingFileFormatTypes.HDF5:
                        folderName = applicationSettings.DataFolder;
                        if (!Directory.Exists(folderName)) Directory.CreateDirectory(folderName);
                        if (waveformStreamingTestSettings.TimeDataRecordingSettings.AutoIncrementFilename == true)
                        {
                            int fileNameNumber = 0;
                            IEnumerable<string> pathFileNames = Directory.EnumerateFiles(folderName, waveformStreamingTestSettings.TimeDataRecordingSettings.Filename + "_*.h5", SearchOption.TopDirectoryOnly);
                            foreach (string pathFileNameElement in pathFileNames)
                            {
                                string[] splitString = pathFileNameElement.Split(new string[] { "_" }, StringSplitOptions.None);
                                string splitElement = splitString[splitString.GetLength(0) - 1].Replace(".h5", "");
                                // Same parsing as the WAV case: the text after the last
                                // underscore, without .h5, is read as the number, and parse
                                // failures count as 0.
                                Int32.TryParse(splitElement, out int fileNameNumberTemp);
                                if (fileNameNumberTemp >= fileNameNumber) fileNameNumber = fileNameNumberTemp + 1;
                            }
                            filename = folderName + @"\" + waveformStreamingTestSettings.TimeDataRecordingSettings.Filename + "_" + fileNameNumber.ToString() + ".h5";
                        }
                        else
                        {
                            filename = folderName + @"\" + waveformStreamingTestSettings.TimeDataRecordingSettings.Filename + ".h5";
                        }
                        // Example: data_2.h5 gives data_2_temp.wav. The HDF5 export later swaps
                        // _temp.wav back to .h5 for the final file.
                        filename_temp = filename.Replace(".h5", "_temp.wav");
                        break;
                    // MATLAB follows the same pattern with .mat files, and also records into a
                    // temporary WAV first.
                    case RecordingFileFormatTypes.MATLAB:
                        folderName = applicationSettings.DataFolder;
                        if (!Directory.Exists(folderName)) Directory.CreateDirectory(folderName);
                        if (waveformStreamingTestSettings.TimeDataRecordingSettings.AutoIncrementFilename == true)
                        {
                            int fileNameNumber = 0;
                            IEnumerable<string> pathFileNames = Directory.EnumerateFiles(folderName, waveformStreamingTestSettings.TimeDataRecordingSettings.Filename + "_*.mat", SearchOption.TopDirectoryOnly);
                            foreach (string pathFileNameElement in pathFileNames)
                            {
                                string[] splitString = pathFileNameElement.Split(new string[] { "_" }, StringSplitOptions.None);
                                string splitElement = splitString[splitString.GetLength(0) - 1].Replace(".mat", "");
                                Int32.TryParse(splitElement, out int fileNameNumberTemp);
                                if (fileNameNumberTemp >= fileNameNumber) fileNameNumber = fileNameNumberTemp + 1;
                            }
                            filename = folderName + @"\" + waveformStreamingTestSettings.TimeDataRecordingSettings.Filename + "_" + fileNameNumber.ToString() + ".mat";
                        }
                        else
                        {
                            filename = folderName + @"\" + waveformStreamingTestSettings.TimeDataRecordingSettings.Filename + ".mat";
                        }
                        // Example: data_5.mat gives data_5_temp.wav as the recording target.
                        filename_temp = filename.Replace(".mat", "_temp.wav");
                        break;
                }
                // Same float format and channel count as the working inputs file, so the latency
                // trim below can use the same 4-byte-per-sample position arithmetic.
                waveFormat = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);
                // Opened only when the settings' Recording flag is set, and closed after playback
                // under that same flag.
                recordingWriterIn = new WaveFileWriter(filename_temp, waveFormat);
            }

            // PREPARE PLAYBACK
            asioOut.InitRecordAndPlayback(multiplexingWaveProvider, InputChannels.Count, (int)deviceCapabilities.SampleRate);
            // The device was set to record InputChannels.Count channels (all inputs, not only
            // active ones) while playing the shared multiplexingWaveProvider. This scratch buffer
            // holds one device buffer of all those channels, interleaved.
            interleavedSamplesIn = new float[InputChannels.Count * deviceCapabilities.BufferSize];
            // The stopwatch, not the device, decides when the test ends. It is started just before
            // the polling loop.
            var stopwatch = new Stopwatch();

            // START PLAYBACK
            asioOut.AudioAvailable += new EventHandler<AsioAudioAvailableEventArgs>(AsioOut_AudioAvailable);
            // The AudioAvailable handler was attached before Play, so the first device buffer
            // already reaches it. It is detached again before the device is disposed.
            asioOut.Play();

            // PLAY + RECORD DURATION
            stopwatch.Start();
            // Polling loop on the calling thread. It reports elapsed time and forwards the latest
            // recorded data on every pass, with no sleep between passes, until the stopwatch
            // passes testDuration.
            do
            {
                // Elapsed and total time are raised together, so listeners can show progress as a
                // fraction of the test duration.
                OnTimeUpdated("Time elapsed (s): ", stopwatch.Elapsed.TotalSeconds, testDuration);
                // Skipped while recdata is still null. Otherwise a new array copy of its contents
                // is raised on every pass.
                if (recdata != null) OnTimeDataRecorded(recdata.ToArray());
            } while (stopwatch.Elapsed.TotalSeconds < testDuration);
            // Clearing the flag asks the data thread to stop. The one-second sleep gives it time
            // to leave its loop before Abort ends it.
            processDataThreadRunning = false;
            Thread.Sleep(1000);
            processDataThread.Abort();

            // STOP PLAYBACK
            OnTimeUpdated("Time elapsed (s): ", testDuration, testDuration);
            // Before this block the final time update reports exactly testDuration as elapsed, so
            // the last progress value equals the total.
            if (asioOut != null)
            {
                // Stop is called only while the device is still playing or recording. The
                // stopwatch is stopped in the same branch.
                if (asioOut.PlaybackState != NAudio.Wave.PlaybackState.Stopped)
                {
                    stopwatch.Stop();
                    asioOut.Stop();
                }
                // The handler is detached before Dispose, so the device can deliver no more
                // buffers to it once released.
                asioOut.AudioAvailable -= AsioOut_AudioAvailable;
                // The field is set to null after disposal, so the next test always builds a fresh
                // AsioOut.
                asioOut.Dispose();
                asioOut = null;
            }

            // STOP RECORDING
            if (recording == true)
            {
                // Closing the writer completes the WAV header lengths. This must happen before the
                // same path is reopened for latency removal below.
                _writerIn.Close();
                _writerIn.Dispose();
                _writerIn = null;
            }

            // STOP GENERATING
            waveFileReaderGen.Close();
            // The generator reader and every entry of waveProviderGen are released here. These
            // shared fields are used during playback and are no longer needed once the device is
            // stopped.
            waveFileReaderGen.Dispose();
            waveFileReaderGen = null;
            // Each provider is cast to WaveFileReader so that it can be closed.
            for (int i = 0; i < waveProviderGen.Length; ++i)
            {
                // An entry that is not a WaveFileReader, or is null, throws on the cast or on
                // Close, and the empty catch skips it silently, so the loop always reaches the end
                // of the array.
                try
                {
                    WaveFileReader obj = (WaveFileReader)waveProviderGen[i];
                    obj.Close();
                    obj.Dispose();
                }
                catch
                {
                }
            }
            // Both generator fields are set to null, so the next test has to prepare its
            // generators again.
            waveProviderGen = null;
            multiplexingWaveProvider = null;

            // STOP TIME DATA RECORDING
            if (waveformStreamingTestSettings.Recording == true)
            {
                // Completes the temporary recording file's header before the latency trim reopens
                // it.
                recordingWriterIn.Close();
                recordingWriterIn.Dispose();
                recordingWriterIn = null;
            }

            //************************
            // Remove inputs latencies
            //************************

            // Remove input (device characteristics) latency of input (time data recording)
            if (waveformStreamingTestSettings.Recording == true)
            {
                // Only the input latency is removed from the time-data recording. The working
                // inputs file below gets both input and output latency removed.
                OnFeedback("INFO", "Removing input latency (device characteristics) from inputs (time data recording)...");
                // Reopens the temporary recording. Its WAV header is complete because the writer
                // was closed above.
                waveFileReader = new WaveFileReader(filename_temp);
                // The sample provider shares the reader's stream, so setting the reader's Position
                // also moves where the provider reads.
                ISampleProvider sampleProvider = waveFileReader.ToSampleProvider();
                // Skips the first InputLatency frames. The position is in bytes: 4 bytes per float
                // sample times the number of active channels. Example: 2 active inputs and a
                // latency of 64 frames start reading at byte 512 of the data.
                waveFileReader.Position = 4 * activeInputs.Count * deviceCapabilities.InputLatency;

                waveFormat = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);
                // The trimmed copy is written to a second temporary file (_temp2.wav), because the
                // source file is still open for reading.
                WaveFileWriter waveFileWriter = new WaveFileWriter(filename_temp.Replace("_temp.wav", "_temp2.wav"), waveFormat);
                // Frames left after the trim. Each pass of the loop below reads and writes one
                // whole frame, i.e. one sample per active input.
                int length = (int)waveFileReader.SampleCount - deviceCapabilities.InputLatency;
                var interleaved = new float[activeInputs.Count];

                // Example: 48064 recorded frames with a 64-frame latency write 48000 frames to the
                // trimmed file.
                for (int i = 0; i < length; ++i) // write the signal to file
                {
                    // Reads one frame into the reused buffer. The writer receives the same samples
                    // in the same interleaved order.
                    sampleProvider.Read(interleaved, 0, activeInputs.Count);
                    for (int j = 0; j < activeInputs.Count; ++j)
                    {
                        waveFileWriter.WriteSample(interleaved[j]);
                    }
                }
                // Both files are closed before the file operations below, which need the handles
                // released.
                waveFileWriter.Close();
                waveFileWriter.Dispose();
                waveFileWriter = null;

                waveFileReader.Close();
                waveFileReader.Dispose();
                waveFileReader = null;

                // update file
                File.Delete(filename_temp);
                // Puts the trimmed copy in place of the temporary file, then deletes the second
                // copy. From here on filename_temp holds the recording without input latency.
                File.Copy(filename_temp.Replace("_temp.wav", "_temp2.wav"), filename_temp, true);
                File.Delete(filename_temp.Replace("_temp.wav", "_temp2.wav"));
                // For WAV the trimmed temporary file becomes the final file by copying it to the
                // name without _temp and deleting the temporary one. filename_temp is updated to
                // point at the final file.
                if (waveformStreamingTestSettings.TimeDataRecordingSettings.RecordingFileFormatType == RecordingFileFormatTypes.WAV)
                {
                    File.Copy(filename_temp, filename_temp.Replace("_temp.wav", ".wav"), true);
                    File.Delete(filename_temp);
                    filename_temp = filename_temp.Replace("_temp.wav", ".wav");
                }
                // HDF5 export: the whole recording is loaded into a matrix of frames by active
                // inputs, then each active input is written as its own one-dimensional float
                // dataset.
                if (waveformStreamingTestSettings.TimeDataRecordingSettings.RecordingFileFormatType == RecordingFileFormatTypes.HDF5)
                {
                    waveFileReader = new WaveFileReader(filename_temp);
                    // The length is taken again from the trimmed file, so it already excludes the
                    // removed latency frames.
                    length = (int)waveFileReader.SampleCount;
                    sampleProvider = waveFileReader.ToSampleProvider();
                    // Dense in memory. Example: 60 s at 48000 Hz with 4 inputs gives 11,520,000
                    // floats, about 46 MB.
                    Matrix<float> recordingIn = Matrix<float>.Build.Dense(length, activeInputs.Count);
                    interleaved = new float[activeInputs.Count];
                    for (int i = 0; i < length; ++i)
                    {
                        // Each read takes one frame; sample j of the frame goes to column j, so
                        // column order follows the interleaved channel order of the recording.
                        sampleProvider.Read(interleaved, 0, activeInputs.Count);
                        for (int j = 0; j < activeInputs.Count; ++j)
                        {
                            recordingIn[i, j] = interleaved[j];
                        }
                    }
                    int status;
                    // Opens the HDF5 library and creates the .h5 file. ACC_TRUNC overwrites an
                    // existing file of the same name.
                    H5.open();
                    h5fileId = H5F.create(filename_temp.Replace("_temp.wav", ".h5"), H5F.ACC_TRUNC);
                    // All channel datasets are stored in one group, time_data.
                    h5datagroupId = H5G.create(h5fileId, @"time_data");
                    // The sampling frequency is stored once as an attribute of the group.
                    Hdf5.WriteAttribute(h5datagroupId, "sampling_frequency", deviceCapabilities.SampleRate);
                    // rank, currentDims and maxDims describe a one-dimensional dataspace of
                    // exactly length elements, with its maximum fixed at the same size.
                    rank = 1;
                    currentDims = new ulong[rank];
                    maxDims = new ulong[rank];
                    currentDims[0] = (ulong)length; maxDims[0] = currentDims[0];
                    h5spaceId = H5S.create_simple(rank, currentDims, maxDims);
                    h5propId = H5P.create(H5P.DATASET_CREATE);
                    // The chunk size equals the whole dataset length, so each channel is stored as
                    // a single chunk.
                    status = H5P.set_chunk(h5propId, rank, currentDims);

                    // k counts active inputs only. It selects the matrix column and names the
                    // datasets input_1, input_2 and so on, while i walks all inputs to reach each
                    // channel's metadata.
                    int k = 0;
                    for (int i = 0; i < InputChannels.Count; ++i)
                    {
                        if (InputChannels[i].IsActive == true)
                        {
                            string hdf5input = "input_" + (k + 1).ToString();
                            // One dataset per active input, created in the group with native float
                            // type and the shared dataspace and property list.
                            h5datasetId = H5D.create(h5datagroupId, hdf5input, H5T.NATIVE_FLOAT, h5spaceId, H5P.DEFAULT, h5propId);
                            // The column is copied into a plain array so it can be pinned for the
                            // native write.
                            float[] data = recordingIn.Column(k).ToArray();
                            // The array is pinned so H5D.write can read it through a native
                            // pointer without the garbage collector moving it. The handle is freed
                            // right after the write.
                            GCHandle pinnedData = GCHandle.Alloc(data, GCHandleType.Pinned);
                            status = H5D.write(h5datasetId, H5T.NATIVE_FLOAT, H5S.ALL, H5S.ALL, H5P.DEFAULT, pinnedData.AddrOfPinnedObject());
                            pinnedData.Free();
                            // Name, sensitivity, sensitivity unit, calibration date and dB
                            // reference are written as attributes, using the dataset name input_k
                            // as the last argument.
                            Hdf5.WriteAttribute(h5datagroupId, "input_name", InputChannels[i].Name, "input_" + (k + 1).ToString());
                            Hdf5.WriteAttribute(h5datagroupId, "sensitivity", InputChannels[i].Sensitivity, "input_" + (k + 1).ToString());
                            Hdf5.WriteAttribute(h5datagroupId, "sensitivity_unit", InputChannels[i].SensitivityUnit, "input_" + (k + 1).ToString());
                            Hdf5.WriteAttribute(h5datagroupId, "calibration_date", InputChannels[i].CalibrationDate.ToString(), "input_" + (k + 1).ToString());
                            Hdf5.WriteAttribute(h5datagroupId, "dB_ref", InputChannels[i].dBRef, "input_" + (k + 1).ToString()); // reference for dB
                            // Each dataset is closed before the next one is created; the dataspace
                            // and property list are shared by all of them.
                            H5D.close(h5datasetId);
                            k++;
                        }
                    }

                    // Closes the group, then the file, then the library.
                    H5G.close(h5datagroupId);
                    H5F.close(h5fileId);
                    H5.close();
                    waveFileReader.Close();
                    waveFileReader.Dispose();
                    waveFileReader = null;
                    // The temporary WAV is deleted once the .h5 file exists, and filename_temp now
                    // names the final .h5 file.
                    File.Delete(filename_temp);
                    filename_temp = filename_temp.Replace("_temp.wav", ".h5");
                }
                // MATLAB export builds the same frames-by-inputs matrix and writes it as one
                // matrix variable named after the file without _temp.wav. Example: data_2_temp.wav
                // gives the variable data_2 in data_2.mat.
                if (waveformStreamingTestSettings.TimeDataRecordingSettings.RecordingFileFormatType == RecordingFileFormatTypes.MATLAB)
                {
                    waveFileReader = new WaveFileReader(filename_temp);
                    length = (int)waveFileReader.SampleCount;
                    sampleProvider = waveFileReader.ToSampleProvider();
                    Matrix<float> recordingIn = Matrix<float>.Build.Dense(length, activeInputs.Count);
                    interleaved = new float[activeInputs.Count];
                    for (int i = 0; i < length; ++i)
                    {
                        sampleProvider.Read(interleaved, 0, activeInputs.Count);
                        for (int j = 0; j < activeInputs.Count; ++j)
                        {
                            recordingIn[i, j] = interleaved[j];
                        }
                    }
                    FileInfo fileInfo = new FileInfo(filename_temp);
                    // The last argument false is the append flag used elsewhere in this method, so
                    // the .mat file is written fresh rather than appended to.
                    Export.MatlabBinaryMatrix(recordingIn, fileInfo.Name.Replace("_temp.wav", ""), filename_temp.Replace("_temp.wav", ".mat"), false);

                    waveFileReader.Close();
                    waveFileReader.Dispose();
                    waveFileReader = null;
                    // The temporary WAV is deleted after export, and filename_temp ends as the
                    // .mat path.
                    File.Delete(filename_temp);
                    filename_temp = filename_temp.Replace("_temp.wav", ".mat");
                }
            }

            // Remove input & output latency of inputs
            OnFeedback("INFO", "Removing input & output latencies (device characteristics) from inputs...");
            // Second trim, on the working inputs file. Both input and output latency are dropped
            // here, which lines the recording up in time with the played signals according to the
            // device's reported latencies.
            waveFileReader = new WaveFileReader(userAppDataPath + @"\Working Data\Waveform Streaming Test - Inputs.wav");
            var sampleProvider_Inputs = waveFileReader.ToSampleProvider();
            var sampleCount_Inputs = waveFileReader.SampleCount;
            // Example: 2 active inputs with InputLatency 64 and OutputLatency 96 skip 160 frames,
            // i.e. start at byte 4*2*160 = 1280.
            waveFileReader.Position = 4 * activeInputs.Count * (deviceCapabilities.InputLatency + deviceCapabilities.OutputLatency);

            waveFormat = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);
            // The trimmed data goes to a separate file first, because the source is still open for
            // reading.
            var waveFileWriter_Inputs = new WaveFileWriter(userAppDataPath + @"\Working Data\Waveform Streaming Test - Inputs - Latencies removed.wav", waveFormat);
            var interleaved_Inputs = new float[activeInputs.Count];
            // Frames left after removing both latencies. If the combined latency is longer than
            // the recording, the bound is negative, the loop does not run and the trimmed file is
            // empty.
            for (int i = 0; i < sampleCount_Inputs - (deviceCapabilities.InputLatency + deviceCapabilities.OutputLatency); ++i) // write the signal to file
            {
                sampleProvider_Inputs.Read(interleaved_Inputs, 0, activeInputs.Count);
                for (int j = 0; j < activeInputs.Count; ++j)
                {
                    waveFileWriter_Inputs.WriteSample(interleaved_Inputs[j]);
                }
            }
            // Writer and reader are both released before the files are swapped below.
            waveFileWriter_Inputs.Close();
            waveFileWriter_Inputs.Dispose();
            waveFileWriter_Inputs = null;
            waveFileReader.Close();
            waveFileReader.Dispose();
            waveFileReader = null;

            // Update files
            File.Delete(userAppDataPath + @"\Working Data\Waveform Streaming Test - Inputs.wav");
            // The trimmed file takes the original's name, which every following stage reopens.
            File.Move(userAppDataPath + @"\Working Data\Waveform Streaming Test - Inputs - Latencies removed.wav", userAppDataPath + @"\Working Data\Waveform Streaming Test - Inputs.wav");

            //*******************************************************
            // Outputs and inputs concatenation (and latency removal)
            //*******************************************************
            if (waveformStreamingTestSettings.MeasureAndRemoveExtraLatency == true)
            {
                // To select the reference signal of the couple response/reference and remove inputs latencies
                int[] extraLatenciesInSamples = new int[activeInputs.Count];
                // Messages only. The reference actually used is decided per channel by the
                // crossChannels lookup in the loop below.
                if (waveformStreamingTestSettings.MeasurementModeType == MeasurementModeTypes.FRF || waveformStreamingTestSettings.MeasurementModeType == MeasurementModeTypes.PhaseAssignedSpectra)
                {
                    OnFeedback("INFO", "Calculating and removing latency between inputs and their associated reference channel");
                    OnFeedback("INFO", "(or the first active output when no reference exists)...");
                }
                else
                {
                    OnFeedback("INFO", "Calculating and removing latency between inputs and the first active output...");
                }
                // One reader over the working inputs file is shared by every measured channel. It
                // is rewound to frame 0 before each read.
                waveFileReader = new WaveFileReader(userAppDataPath + @"\Working Data\Waveform Streaming Test - Inputs.wav");
                var sampleProvider = waveFileReader.ToSampleProvider();
                // n is the position of the current input among the active inputs, and it advances
                // only when an input is measured. activeChannels must therefore list inputs in the
                // same order as activeInputs and activeInputsString, or latencies go to the wrong
                // slots.
                int n = 0;
                string respChannelName, refChannelName;
                // Walks every active channel. Outputs need no measurement, so only input channels
                // use up an n slot.
                for (int i = 0; i < activeChannels.Count; ++i)
                {
                    // With a cross-channel list, an input named as the response of a couple is
                    // measured against that couple's reference. Inputs not named as a response
                    // fall back to the first active output.
                    if (crossChannels != null)
                    {
                        // Find returns the first couple whose response is this channel, so when a
                        // channel is the response in several couples only the first couple is
                        // used.
                        if (crossChannels.Find(x => x.RespChannelName == activeChannels[i].ChannelName) != null)
                        {
                            respChannelName = crossChannels.Find(x => x.RespChannelName == activeChannels[i].ChannelName).RespChannelName;
                            refChannelName = crossChannels.Find(x => x.RespChannelName == activeChannels[i].ChannelName).RefChannelName;
                            // Both ends of the couple are looked up by name among the active
                            // channels; their ChannelType decides which of the cases below
                            // applies.
                            ActiveChannel respChannel = activeChannels.Find(x => x.ChannelName == respChannelName);
                            ActiveChannel refChannel = activeChannels.Find(x => x.ChannelName == refChannelName);
                            // Input response with an output reference: the reference signal is the
                            // generated file of that output.
                            if (respChannel.ChannelType == "input" && refChannel.ChannelType == "output") //input / output
                            {
                                // ChannelNumber is 1-based and results is indexed by output
                                // position, hence the -1. Example: output channel 2 reads
                                // results[1].
                                WaveFileReader waveFileReaderRef = new WaveFileReader(results[refChannel.ChannelNumber - 1].result);
                                var sampleProviderRef = waveFileReaderRef.ToSampleProvider();
                                // Both signals are limited to the shorter of the two files.
                                sampleCount = Math.Min(waveFileReader.SampleCount, waveFileReaderRef.SampleCount);
                                float[] interleavedIn, interleavedOutRef;
                                // At most `seconds` seconds are compared. A shorter pair is used
                                // whole, rounded down to an even number of frames. Example: with
                                // seconds = 2 at 48000 Hz, 200000 frames give 96000; with a larger
                                // `seconds`, 48001 frames give 48000.
                                if (sampleCount / deviceCapabilities.SampleRate > seconds)
                                {
                                    // interleavedIn holds every active input channel, so it is
                                    // activeInputs.Count times longer than the single-channel
                                    // reference buffer covering the same frames.
                                    interleavedIn = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                    interleavedOutRef = new float[seconds * (int)deviceCapabilities.SampleRate];
                                }
                                else
                                {
                                    // An odd frame count drops its last frame, so both buffers
                                    // always get an even length.
                                    if (sampleCount % 2 != 0)
                                    {
                                        interleavedIn = new float[activeInputs.Count * (sampleCount - 1)];
                                        interleavedOutRef = new float[sampleCount - 1];
                                    }
                                    else
                                    {
                                        interleavedIn = new float[activeInputs.Count * sampleCount];
                                        interleavedOutRef = new float[sampleCount];
                                    }
                                }
                                // The shared reader has already been read for earlier channels, so
                                // it is rewound before this measurement.
                                waveFileReader.Position = 0; // ensure to reset
                                // Fills as many samples as the buffer holds, starting at frame 0,
                                // for all active inputs at once.
                                sampleProvider.Read(interleavedIn, 0, interleavedIn.Length);
                                sampleProviderRef.Read(interleavedOutRef, 0, interleavedOutRef.Length);
                                // The reference reader is released right after its single read.
                                // Only the shared inputs reader stays open across channels.
                                waveFileReaderRef.Close();
                                waveFileReaderRef.Dispose();
                                waveFileReaderRef = null;
                                // Both vectors take the reference length. input receives channel n
                                // by de-interleaving, and output receives the reference as is.
                                Vector<double> input = Vector<double>.Build.Dense(interleavedOutRef.Length);
                                Vector<double> output = Vector<double>.Build.Dense(interleavedOutRef.Length);
                                // j % count is the channel of sample j and j / count is its frame.
                                // Example: with 3 inputs and n = 1, samples 1, 4 and 7 fill
                                // input[0], input[1] and input[2].
                                for (int j = 0; j < interleavedIn.Length; ++j)
                                {
                                    int m = j % activeInputs.Count;
                                    int l = j / activeInputs.Count;
                                    if (m == n) input[l] = interleavedIn[j];
                                }
                                // The reference buffer is single-channel, so it is copied straight
                                // across, converting from float to double.
                                for (int l = 0; l < interleavedOutRef.Length; ++l)
                                {
                                    output[l] = interleavedOutRef[l];
                                }
                                // CalculateInputChannelLatency compares the recorded input with
                                // its reference and returns an int, which is reported in samples
                                // and later used as this input's start offset when trimming.
                                extraLatenciesInSamples[n] = CalculateInputChannelLatency(input, output);
                                // Forces a collection after each measurement, once the large
                                // per-channel arrays are no longer referenced.
                                GC.Collect();

                                OnFeedback("RESULT", "Latency for " + respChannelName + " / " + refChannelName + " (samples): " + extraLatenciesInSamples[n].ToString());
                                // activeInputsString is a comma-separated list of 1-based input
                                // numbers; its n-th entry maps this measurement back to
                                // InputChannels. Example: "1, 3" with n = 1 gives "3", so the
                                // latency is stored on InputChannels[2].
                                int num = (int.Parse(activeInputsString.Split(new Char[] { ',' })[n].Trim()));
                                // Storing the latency on the channel lets a later run without
                                // measurement reuse it in the else branch.
                                InputChannels[num - 1].Latency = extraLatenciesInSamples[n];

                                // Advanced only after an input is measured, so output channels do
                                // not shift later inputs' slots.
                                ++n;
                            }
                            // Input referenced to another input: the reference has to be traced
                            // further, because results holds generated files for outputs only.
                            if (respChannel.ChannelType == "input" && refChannel.ChannelType == "input") //input / input
                            {
                                // RecursiveSearch follows the couples from this reference to
                                // another channel. That channel's ChannelNumber then indexes
                                // results, so the search must end at an output for the lookup to
                                // reach a generated file.
                                refChannel = RecursiveSearch(activeChannels, crossChannels, refChannelName);
                                refChannelName = refChannel.ChannelName; // the refChannel can be outside the original couple resp / ref
                                WaveFileReader waveFileReaderRef = new WaveFileReader(results[refChannel.ChannelNumber - 1].result);
                                var sampleProviderRef = waveFileReaderRef.ToSampleProvider();
                                sampleCount = Math.Min(waveFileReader.SampleCount, waveFileReaderRef.SampleCount);
                                float[] interleavedIn, interleavedOutRef;
                                if (sampleCount / deviceCapabilities.SampleRate > seconds)
                                {
                                    interleavedIn = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                    interleavedOutRef = new float[seconds * (int)deviceCapabilities.SampleRate];
                                }
                                else
                                {
                                    if (sampleCount % 2 != 0)
                                    {
                                        interleavedIn = new float[activeInputs.Count * (sampleCount - 1)];
                                        interleavedOutRef = new float[sampleCount - 1];
                                    }
                                    else
                                    {
                                        interleavedIn = new float[activeInputs.Count * sampleCount];
                                        interleavedOutRef = new float[sampleCount];
                                    }
                                }
                                waveFileReader.Position = 0; // ensure to reset
                                sampleProvider.Read(interleavedIn, 0, interleavedIn.Length);
                                sampleProviderRef.Read(interleavedOutRef, 0, interleavedOutRef.Length);
                                waveFileReaderRef.Close();
                                waveFileReaderRef.Dispose();
                                waveFileReaderRef = null;
                                Vector<double> input = Vector<double>.Build.Dense(interleavedOutRef.Length);
                                Vector<double> output = Vector<double>.Build.Dense(interleavedOutRef.Length);
                                for (int j = 0; j < interleavedIn.Length; ++j)
                                {
                                    int m = j % activeInputs.Count;
                                    int l = j / activeInputs.Count;
                                    if (m == n) input[l] = interleavedIn[j];
                                }
                                for (int l = 0; l < interleavedOutRef.Length; ++l)
                                {
                                    output[l] = interleavedOutRef[l];
                                }
                                // Same measurement as the input/output case, but against the
                                // reference found by the search, and the label shows that
                                // channel's name.
                                extraLatenciesInSamples[n] = CalculateInputChannelLatency(input, output);
                                GC.Collect();

                                OnFeedback("RESULT", "Latency for " + respChannelName + " / " + refChannelName + " (samples): " + extraLatenciesInSamples[n].ToString());
                                int num = (int.Parse(activeInputsString.Split(new Char[] { ',' })[n].Trim()));
                                InputChannels[num - 1].Latency = extraLatenciesInSamples[n];

                                ++n;
                            }
                            if (respChannel.ChannelType == "output" && refChannel.ChannelType == "output") //output / output
                            {
                                // no latency difference between outputs
                            }
                        }
                        else
                        {
                            // No couple names this channel as its response, so an input is
                            // measured against the first active output's file.
                            ActiveChannel activeChannel = activeChannels[i];
                            if (activeChannel.ChannelType == "input") //input / first output
                            {
                                // firstActiveOutputChannelIndex is already a 0-based
                                // OutputChannels index, so it indexes results directly without
                                // subtracting 1.
                                WaveFileReader waveFileReaderRef = new WaveFileReader(results[firstActiveOutputChannelIndex].result);
                                var sampleProviderRef = waveFileReaderRef.ToSampleProvider();
                                sampleCount = Math.Min(waveFileReader.SampleCount, waveFileReaderRef.SampleCount);
                                float[] interleavedIn, interleavedOutRef;
                                if (sampleCount / deviceCapabilities.SampleRate > seconds)
                                {
                                    interleavedIn = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                    interleavedOutRef = new float[seconds * (int)deviceCapabilities.SampleRate];
                                }
                                else
                                {
                                    if (sampleCount % 2 != 0)
                                    {
                                        interleavedIn = new float[activeInputs.Count * (sampleCount - 1)];
                                        interleavedOutRef = new float[sampleCount - 1];
                                    }
                                    else
                                    {
                                        interleavedIn = new float[activeInputs.Count * sampleCount];
                                        interleavedOutRef = new float[sampleCount];
                                    }
                                }
                                waveFileReader.Position = 0; // ensure to reset
                                sampleProvider.Read(interleavedIn, 0, interleavedIn.Length);
                                sampleProviderRef.Read(interleavedOutRef, 0, interleavedOutRef.Length);
                                waveFileReaderRef.Close();
                                waveFileReaderRef.Dispose();
                                waveFileReaderRef = null;
                                Vector<double> input = Vector<double>.Build.Dense(interleavedOutRef.Length);
                                Vector<double> output = Vector<double>.Build.Dense(interleavedOutRef.Length);
                                for (int j = 0; j < interleavedIn.Length; ++j)
                                {
                                    int m = j % activeInputs.Count;
                                    int l = j / activeInputs.Count;
                                    if (m == n) input[l] = interleavedIn[j];
                                }
                                for (int l = 0; l < interleavedOutRef.Length; ++l)
                                {
                                    output[l] = interleavedOutRef[l];
                                }
                                extraLatenciesInSamples[n] = CalculateInputChannelLatency(input, output);
                                GC.Collect();
                                // The label takes the reference name from the first entry of
                                // activeOutputs, which this code uses as the name of the first
                                // active output.
                                OnFeedback("RESULT", "Latency for " + activeChannel.ChannelName + " / " + activeOutputs.ElementAt(0).Value + " (samples): " + extraLatenciesInSamples[n].ToString());
                                int num = (int.Parse(activeInputsString.Split(new Char[] { ',' })[n].Trim()));
                                InputChannels[num - 1].Latency = extraLatenciesInSamples[n];

                                ++n;
                            }
                            // Outputs never consume an n slot, so the next input keeps the slot
                            // after the previous input.
                            if (activeChannel.ChannelType == "output") //output / first output
                            {
                                // no latency difference between outputs
                            }
                        }
                    }
                    else
                    {
                        // No cross-channel list at all: every input is measured against the first
                        // active output in the same way.
                        ActiveChannel activeChannel = activeChannels[i];
                        if (activeChannel.ChannelType == "input") //input / first output
                        {
                            WaveFileReader waveFileReaderRef = new WaveFileReader(results[firstActiveOutputChannelIndex].result);
                            var sampleProviderRef = waveFileReaderRef.ToSampleProvider();
                            sampleCount = Math.Min(waveFileReader.SampleCount, waveFileReaderRef.SampleCount);
                            float[] interleavedIn, interleavedOutRef;
                            if (sampleCount / deviceCapabilities.SampleRate > seconds)
                            {
                                interleavedIn = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                interleavedOutRef = new float[seconds * (int)deviceCapabilities.SampleRate];
                            }
                            else
                            {
                                if (sampleCount % 2 != 0)
                                {
                                    interleavedIn = new float[activeInputs.Count * (sampleCount - 1)];
                                    interleavedOutRef = new float[sampleCount - 1];
                                }
                                else
                                {
                                    interleavedIn = new float[activeInputs.Count * sampleCount];
                                    interleavedOutRef = new float[sampleCount];
                                }
                            }
                            waveFileReader.Position = 0; // ensure to reset
                            sampleProvider.Read(interleavedIn, 0, interleavedIn.Length);
                            sampleProviderRef.Read(interleavedOutRef, 0, interleavedOutRef.Length);
                            waveFileReaderRef.Close();
                            waveFileReaderRef.Dispose();
                            waveFileReaderRef = null;
                            Vector<double> input = Vector<double>.Build.Dense(interleavedOutRef.Length);
                            Vector<double> output = Vector<double>.Build.Dense(interleavedOutRef.Length);
                            for (int j = 0; j < interleavedIn.Length; ++j)
                            {
                                int m = j % activeInputs.Count;
                                int l = j / activeInputs.Count;
                                if (m == n) input[l] = interleavedIn[j];
                            }
                            for (int l = 0; l < interleavedOutRef.Length; ++l)
                            {
                                output[l] = interleavedOutRef[l];
                            }
                            extraLatenciesInSamples[n] = CalculateInputChannelLatency(input, output);
                            GC.Collect();
                            OnFeedback("RESULT", "Latency for " + activeChannel.ChannelName + " / " + activeOutputs.ElementAt(0).Value + " (samples): " + extraLatenciesInSamples[n].ToString());
                            int num = (int.Parse(activeInputsString.Split(new Char[] { ',' })[n].Trim()));
                            InputChannels[num - 1].Latency = extraLatenciesInSamples[n];

                            ++n;
                        }
                        if (activeChannel.ChannelType == "output") //output / first output
                        {
                            // no latency difference between outputs
                        }
                    }
                }
                // The shared measurement reader is closed before the file is reopened for the full
                // trim.
                waveFileReader.Close();
                waveFileReader.Dispose();
                waveFileReader = null;

                // The whole working inputs file is loaded at once, so interleaved holds
                // activeInputs.Count samples per frame for every frame.
                waveFileReader = new WaveFileReader(userAppDataPath + @"\Working Data\Waveform Streaming Test - Inputs.wav");
                sampleProvider = waveFileReader.ToSampleProvider();
                // The length is measured in frames, so the interleaved buffer below is that many
                // frames times the channel count.
                int length = (int)waveFileReader.SampleCount;
                var interleaved = new float[activeInputs.Count * length];
                sampleProvider.Read(interleaved, 0, interleaved.Length);
                waveFileReader.Close();
                waveFileReader.Dispose();
                waveFileReader = null;

                // remove the extra latency
                Matrix<double> inputs = Matrix<double>.Build.Dense(length, activeInputs.Count);
                // Fills a frames-by-inputs matrix in which column m is active input m, using the
                // same modulo and division split as the measurement.
                for (int i = 0; i < interleaved.Length; ++i) // convert from interleaved to columns
                {
                    int m = i % activeInputs.Count;
                    int l = i / activeInputs.Count;
                    inputs[l, m] = interleaved[i];
                }
                Vector<double>[] inputChannels = new Vector<double>[activeInputs.Count];
                // Each input column is cut to start at its own measured latency, so the channels
                // end up with different lengths. Example: length 1000 with latency 12 gives a
                // 988-sample vector copied from index 12.
                for (int i = 0; i < activeInputs.Count; ++i)
                {
                    inputChannels[i] = Vector<double>.Build.Dense(length - extraLatenciesInSamples[i]);
                    // CopySubVectorTo copies from the latency offset in the source column to index
                    // 0 of the new vector, copying exactly length minus latency values.
                    inputs.Column(i).CopySubVectorTo(inputChannels[i], extraLatenciesInSamples[i], 0, length - extraLatenciesInSamples[i]);
                }

                // find the min length of all concatenated channels (inputs)
                sampleCount = inputChannels[0].Count;
                // The common length is the shortest trimmed input. The line before this loop reads
                // inputChannels[0], which needs at least one active input.
                for (int i = 1; i < activeInputs.Count; ++i)
                {
                    sampleCount = Math.Min(sampleCount, inputChannels[i].Count);
                }

                // find the min length of all concatenated channels (inputs and outputs)
                WaveFileReader[] waveReaders = new WaveFileReader[OutputChannels.Count];
                // Both arrays are sized by the output count so they can use the same index as
                // results; slots without a generated file stay null.
                ISampleProvider[] sampleProviders = new ISampleProvider[OutputChannels.Count];

                OnFeedback("INFO", "Concatenating inputs & outputs in the same file...");
                // Opens every generated output file once for the whole concatenation.
                for (int i = 0; i < results.Length; ++i)
                {
                    if (results[i].result != "")
                    {
                        waveReaders[i] = new WaveFileReader(results[i].result);
                        sampleProviders[i] = waveReaders[i].ToSampleProvider();
                        // The common length also cannot exceed any output file, so every column of
                        // the combined file has data in every frame.
                        sampleCount = Math.Min(sampleCount, waveReaders[i].SampleCount);
                        // All output readers start at frame 0, which lines the played signals up
                        // with the trimmed inputs.
                        waveReaders[i].Position = 0;
                    }
                }

                // write concatenated data
                waveFormat = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeChannels.Count);
                // The combined file has activeChannels.Count channels. The number of non-empty
                // results plus the active inputs written per frame must add up to that count for
                // frames to stay aligned.
                var waveFileWriter = new WaveFileWriter(userAppDataPath + @"\Working Data\Waveform Streaming Test - Concatenation.wav", waveFormat);
                // One-sample scratch buffer, so each output is read one frame at a time.
                var sample = new float[1];
                // Each frame writes all outputs first, then all inputs. The analysis below relies
                // on this outputs-then-inputs column order.
                for (int i = 0; i < sampleCount; ++i) // write the signal to file
                {
                    for (int j = 0; j < results.Length; ++j) // outputs
                    {
                        if (results[j].result != "")
                        {
                            // Each generated file is mono here: one Read of one sample moves that
                            // file forward by exactly one frame.
                            sampleProviders[j].Read(sample, 0, 1);
                            // Output samples are normalized: multiplying by VMax gives volts, and
                            // then by Sensitivity gives the channel's physical unit. Example: 0.5
                            // with VMax 10 and Sensitivity 2 writes 10.
                            waveFileWriter.WriteSample(sample[0] * (float)(OutputChannels[j].VMax * OutputChannels[j].Sensitivity));
                        }
                    }
                    for (int j = 0; j < activeInputs.Count; ++j) // inputs
                    {
                        // Inputs come from the trimmed vectors, so frame i of each input is i
                        // samples after that input's own latency offset.
                        waveFileWriter.WriteSample((float)inputChannels[j][i]);
                    }
                }
                // The writer is closed before the output readers, so the combined file is complete
                // before the files are renamed.
                waveFileWriter.Close();
                waveFileWriter.Dispose();
                waveFileWriter = null;
                for (int i = 0; i < results.Length; ++i)
                {
                    if (results[i].result != "")
                    {
                        waveReaders[i].Close();
                        waveReaders[i].Dispose();
                        waveReaders[i] = null;
                    }
                }
                waveReaders = null;

                // update file
                File.Delete(userAppDataPath + @"\Working Data\Waveform Streaming Test - Inputs.wav");
                // Any previous combined file is deleted so the Move below does not fail on an
                // existing target; the separate inputs file is deleted as well.
                File.Delete(userAppDataPath + @"\Working Data\Waveform Streaming Test - Outputs and Inputs.wav");
                File.Move(userAppDataPath + @"\Working Data\Waveform Streaming Test - Concatenation.wav", userAppDataPath + @"\Working Data\Waveform Streaming Test - Outputs and Inputs.wav");
            }
            else
            {
                // Uses the latencies already stored on each channel, for example by an earlier run
                // that measured them, instead of measuring now.
                OnFeedback("INFO", "Reading and removing latency from inputs...");
                var latenciesInput = new int[activeInputs.Count];
                // latenciesInput[i] follows activeInputsString order, which is also the order of
                // the matrix columns built below.
                for (int i = 0; i < activeInputs.Count; ++i)
                {
                    // Example: activeInputsString "2, 5" reads InputChannels[1].Latency into slot
                    // 0 and InputChannels[4].Latency into slot 1.
                    int num = (int.Parse(activeInputsString.Split(new Char[] { ',' })[i].Trim()));
                    latenciesInput[i] = InputChannels[num - 1].Latency;
                }


                // The rest of this branch matches the measured branch: load, convert to columns,
                // trim each input by its own latency, and concatenate outputs then inputs.
                waveFileReader = new WaveFileReader(userAppDataPath + @"\Working Data\Waveform Streaming Test - Inputs.wav");
                var sampleProvider = waveFileReader.ToSampleProvider();
                int length = (int)waveFileReader.SampleCount;
                var interleaved = new float[activeInputs.Count * length];
                sampleProvider.Read(interleaved, 0, interleaved.Length);
                waveFileReader.Close();
                waveFileReader.Dispose();
                waveFileReader = null;

                // remove the extra latency
                Matrix<double> inputs = Matrix<double>.Build.Dense(length, activeInputs.Count);
                for (int i = 0; i < interleaved.Length; ++i) // convert from interleaved to columns
                {
                    int m = i % activeInputs.Count;
                    int l = i / activeInputs.Count;
                    inputs[l, m] = interleaved[i];
                }
                Vector<double>[] inputChannels = new Vector<double>[activeInputs.Count];
                for (int i = 0; i < activeInputs.Count; ++i)
                {
                    // A stored latency longer than the recording would give a negative length
                    // here.
                    inputChannels[i] = Vector<double>.Build.Dense(length - latenciesInput[i]);
                    inputs.Column(i).CopySubVectorTo(inputChannels[i], latenciesInput[i], 0, length - latenciesInput[i]);
                }

                // find the min length of all concatenated channels (inputs)
                sampleCount = inputChannels[0].Count;
                for (int i = 1; i < activeInputs.Count; ++i)
                {
                    sampleCount = Math.Min(sampleCount, inputChannels[i].Count);
                }

                // find the min length of all concatenated channels (inputs and outputs)
                WaveFileReader[] waveReaders = new WaveFileReader[OutputChannels.Count];
                ISampleProvider[] sampleProviders = new ISampleProvider[OutputChannels.Count];

                OnFeedback("INFO", "Concatenating inputs & outputs in the same file...");
                // The output files only shorten the common length; nothing is read from them in
                // this pass.
                for (int i = 0; i < results.Length; ++i)
                {
                    if (results[i].result != "")
                    {
                        waveReaders[i] = new WaveFileReader(results[i].result);
                        sampleProviders[i] = waveReaders[i].ToSampleProvider();
                        sampleCount = Math.Min(sampleCount, waveReaders[i].SampleCount);
                    }
                }

                // A separate pass rewinds every open output reader to frame 0 before the combined
                // file is written.
                for (int i = 0; i < results.Length; ++i)
                {
                    if (results[i].result != "")
                    {
                        waveReaders[i].Position = 0;
                    }
                }

                // write concatenated data
                waveFormat = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeChannels.Count);
                // Same layout as in the measured branch: activeChannels.Count channels per frame,
                // outputs first, then inputs.
                var waveFileWriter = new WaveFileWriter(userAppDataPath + @"\Working Data\Waveform Streaming Test - Concatenation.wav", waveFormat);
                var sample = new float[1];
                for (int i = 0; i < sampleCount; ++i) // write the signal to file
                {
                    for (int j = 0; j < results.Length; ++j) // outputs
                    {
                        if (results[j].result != "")
                        {
                            sampleProviders[j].Read(sample, 0, 1);
                            // Same scaling as in the measured branch: normalized sample times VMax
                            // times Sensitivity.
                            waveFileWriter.WriteSample(sample[0] * (float)(OutputChannels[j].VMax * OutputChannels[j].Sensitivity));
                        }
                    }
                    for (int j = 0; j < activeInputs.Count; ++j) // inputs
                    {
                        waveFileWriter.WriteSample((float)inputChannels[j][i]);
                    }
                }
                waveFileWriter.Close();
                waveFileWriter.Dispose();
                waveFileWriter = null;
                for (int i = 0; i < results.Length; ++i)
                {
                    if (results[i].result != "")
                    {
                        waveReaders[i].Close();
                        waveReaders[i].Dispose();
                        waveReaders[i] = null;
                    }
                }

                // update file
                File.Delete(userAppDataPath + @"\Working Data\Waveform Streaming Test - Inputs.wav");
                // Replaces any earlier combined file under the fixed name that the analysis stage
                // opens next.
                File.Delete(userAppDataPath + @"\Working Data\Waveform Streaming Test - Outputs and Inputs.wav");
                File.Move(userAppDataPath + @"\Working Data\Waveform Streaming Test - Concatenation.wav", userAppDataPath + @"\Working Data\Waveform Streaming Test - Outputs and Inputs.wav");
            }

            // The combined file is the only data source for every analysis mode below.
            waveFileReader = new WaveFileReader(userAppDataPath + @"\Working Data\Waveform Streaming Test - Outputs and Inputs.wav");
            var sampleProviderFinal = waveFileReader.ToSampleProvider();
            // sampleCount now counts frames of the combined file. Every mode derives its averaging
            // time from it.
            sampleCount = waveFileReader.SampleCount;

            // Result locals are declared before the switch because several cases share them.
            // Variables declared inside one case, such as input, inputBlock, frequencies, n and
            // serializeSettings, are also in scope for the whole switch, so later cases assign
            // them again without declaring them.
            string respName = "";
            string response = "";
            string refName = "";
            string reference = "";
            string weighting = "";
            double[,] mag, spectraData;
            PhaseAssignedSpectrumData[] pspect;
            Complex[,] complexData;
            CrossSpectrumData[] cspect;
            FRFData[] frf;
            CoherenceData[] cd;
            double[,] spectraData2, spectraData3;
            Complex[,] complex, resultscomplex;
            double[,] coherencemag;
            AutoSpectrumData[] spect;
            int n2;
            AutoSpectrumData[] spect2, spect3;
            int rank2;
            DateTime now;


            //********************************
            // Prepare calculation parameters
            //********************************

            switch (waveformStreamingTestSettings.MeasurementModeType)
            {
                // Spectra: autospectra only. Every cross, phase-assigned, FRF, coherence and
                // couple setting is switched off before the processor is built.
                case MeasurementModeTypes.Spectra:

                    OnFeedback("PROCESS", "Calculating Spectra...");

                    // The sampling frequency comes from the device.
                    waveformStreamingTestSettings.AnalysisFFTSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
                    // The averaging time spans the whole combined file. Example: 480000 frames at
                    // 48000 Hz give 10 s.
                    waveformStreamingTestSettings.AnalysisFFTSettings.AveragingTime = (double)sampleCount / (double)waveformStreamingTestSettings.AnalysisFFTSettings.SamplingFrequency;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum = false;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcPhaseAssignedSpectrum = false;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcFRF = false;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence = false;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcPrincipalForce = false;
                    // ReferenceSignalsIndexes and RespRefCouples are cleared, so no reference data
                    // from an earlier run reaches the processor.
                    waveformStreamingTestSettings.AnalysisFFTSettings.ReferenceSignalsIndexes = null;
                    waveformStreamingTestSettings.AnalysisFFTSettings.RespRefCouples = null;

                    // The completed settings are saved to the user's settings XML before
                    // processing, so the stored copy carries the computed rate and averaging time.
                    XmlSerializer serializeSettings = new XmlSerializer(typeof(WaveformStreamingTestSettings));
                    // The false argument makes the StreamWriter overwrite the settings file
                    // instead of appending to it.
                    using (StreamWriter sw = new StreamWriter(userAppDataPath + @"\Waveform Streaming Test Settings.xml", false))
                    {
                        serializeSettings.Serialize(sw, waveformStreamingTestSettings);
                    }

                    // The processor is built for all active channels as columns. totalAverages is
                    // read back from its settings once it exists.
                    waveformstreamingFFTProcessing = new MultiSIMOFFTProcessing(waveformStreamingTestSettings.AnalysisFFTSettings, activeChannels.Count);
                    totalAverages = waveformstreamingFFTProcessing.Settings.Averages;
                    // Its ResultsUpdated event is handled only during the block loop and is
                    // detached right after it.
                    waveformstreamingFFTProcessing.ResultsUpdated += WaveformstreamingFFTProcessing_ResultsUpdated;

                    // One interleaved read buffer and one block matrix are reused for every
                    // average.
                    float[] input = new float[activeChannels.Count * waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize];
                    Matrix<double> inputBlock = Matrix<double>.Build.Dense(waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize, activeChannels.Count);
                    // Averages are numbered from 1, and Overlaping.Calculate_Offset gives the
                    // starting frame of block i from the block size and overlap.
                    for (int i = 1; i <= waveformStreamingTestSettings.AnalysisFFTSettings.Averages; ++i)
                    {
                        int offset = Overlaping.Calculate_Offset(i, waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize, waveformStreamingTestSettings.AnalysisFFTSettings.Overlap);
                        // Repositions the reader in bytes before each block: 4 bytes per float
                        // sample times the channel count. Example: offset 2048 with 3 channels is
                        // byte 24576.
                        waveFileReader.Position = 4 * activeChannels.Count * offset;
                        // If a block runs past the end of the file, Read returns fewer samples,
                        // and the rest of input keeps the values from the previous block.
                        sampleProviderFinal.Read(input, 0, activeChannels.Count * waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize);
                        // Fills column m of the block with channel m, i.e. outputs first, then
                        // inputs, as written into the combined file.
                        for (int j = 0; j < activeChannels.Count * waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize; ++j)
                        {
                            int m = j % activeChannels.Count;
                            int l = j / activeChannels.Count;
                            inputBlock[l, m] = input[j];
                        }
                        // Each block is passed to Processing. The processor's current time block,
                        // axes and autospectrum are then raised with the event below.
                        waveformstreamingFFTProcessing.Processing(inputBlock);
                        // Offset divided by sample rate is the block's start time in seconds. The
                        // null arguments are result kinds this mode does not compute.
                        OnMultiSIMOFFTProcessingResultsUpdated(i, waveformStreamingTestSettings.AnalysisFFTSettings.Averages, offset / deviceCapabilities.SampleRate, 0, waveformstreamingFFTProcessing.TimeAxis.ToArray(), waveformstreamingFFTProcessing.FrequencyAxis.ToArray(), waveformstreamingFFTProcessing.TimeBlock.ToArray(), waveformstreamingFFTProcessing.AutoSpectrum.ToArray(), null, null, null, null, null);
                    }

                    // The handler is detached once all blocks are processed, so a later run does
                    // not stack a second subscription.
                    waveformstreamingFFTProcessing.ResultsUpdated -= WaveformstreamingFFTProcessing_ResultsUpdated;
                    waveFileReader.Close();
                    waveFileReader.Dispose();
                    waveFileReader = null;

                    // Prepare frequency axis
                    List<double> frequencies = new List<double>();
                    // The frequency axis is copied from the processor, and every spectrum below
                    // shares it.
                    for (int i = 0; i < waveformstreamingFFTProcessing.FrequencyAxis.Count; ++i)
                    {
                        frequencies.Add(waveformstreamingFFTProcessing.FrequencyAxis[i]);
                    }

                    // Create auto-spectrum datas
                    spect = new AutoSpectrumData[activeChannels.Count];
                    // Entries are created outputs first, then inputs, each in channel order,
                    // matching the column order of the combined file and of AutoSpectrum. n counts
                    // the filled slots.
                    int n = 0;
                    for (int i = 0; i < OutputChannels.Count; ++i)
                    {
                        // Only active streaming outputs are included, the same outputs whose
                        // signals went into the combined file.
                        if (OutputChannels[i].IsActive == true && OutputChannels[i].SignalType == GeneratorSignalType.WaveformStreaming)
                        {
                            spect[n] = new AutoSpectrumData(OutputChannels[i].Name, frequencies.ToArray());
                            spect[n].Comment1 = "Waveform Streaming Test";
                            // Unit label: remove /V from an output's unit (or mV/ from an
                            // input's), write ² as ^2, and wrap units containing a slash in
                            // parentheses. Example: input unit mV/m/s² gives (m/s^2), so Comment2
                            // reads "Autospectrum - Power [(m/s^2)^2]".
                            string name1 = OutputChannels[i].SensitivityUnit.Replace("/V", "");
                            name1 = name1.Replace("²", "^2");
                            // Wrapping happens only when the unit neither starts with "(" nor ends
                            // with ")", so a unit already in parentheses is left as it is.
                            if (name1.Contains("/") && !name1.StartsWith("(") && !name1.EndsWith(")")) name1 = "(" + name1 + ")";
                            spect[n].Comment2 = "Autospectrum - Power [" + name1 + "^2]";
                            ++n;
                        }
                    }
                    for (int i = 0; i < InputChannels.Count; ++i)
                    {
                        // Active inputs fill the slots after the outputs; n continues from the
                        // output loop.
                        if (InputChannels[i].IsActive == true)
                        {
                            spect[n] = new AutoSpectrumData(InputChannels[i].Name, frequencies.ToArray());
                            spect[n].Comment1 = "Waveform Streaming Test";
                            string name1 = InputChannels[i].SensitivityUnit.Replace("mV/", "");
                            name1 = name1.Replace("²", "^2");
                            if (name1.Contains("/") && !name1.StartsWith("(") && !name1.EndsWith(")")) name1 = "(" + name1 + ")";
                            spect[n].Comment2 = "Autospectrum - Power [" + name1 + "^2]";
                            ++n;
                        }
                    }

                    // Complete autospectra
                    for (int i = 0; i < activeChannels.Count; ++i)
                    {
                        // Converts each power spectrum by the application-wide
                        // IntegrateDifferentiate setting, using Comment2 as the current unit.
                        // Labels that match no case keep the raw column, and a setting outside -2
                        // to 2 leaves Amplitude as constructed.
                        switch (applicationSettings.IntegrateDifferentiate)
                        {
                            // Displacement: only acceleration power is converted, by dividing by
                            // ω^4 with ω = 2πf. Displacement and velocity channels keep their raw
                            // column and their label.
                            case -2: // Displacement
                                switch (spect[i].Comment2)
                                {
                                    case "Autospectrum - Power [m^2]":
                                        spect[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray();
                                        break;
                                    case "Autospectrum - Power [(m/s)^2]":
                                        spect[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray();
                                        break;
                                    case "Autospectrum - Power [(m/s^2)^2]":
                                        // These loops write Amplitude element by element, so they
                                        // rely on it already being sized to the frequency axis by
                                        // the constructor.
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            // ω is the angular frequency of bin j. Example at 10
                                            // Hz: ω ≈ 62.83 and ω^4 ≈ 1.56e7. At a 0 Hz bin ω is
                                            // 0, and the divided value is not finite.
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            spect[i].Amplitude[j] = waveformstreamingFFTProcessing.AutoSpectrum.Column(i)[j] * 1.0 / Math.Pow(pulse, 4);
                                        }
                                        // The label changes with the data, so CSV headers and
                                        // later lookups see the new unit.
                                        spect[i].Comment2 = "Autospectrum - Power [m^2]";
                                        break;
                                    default:
                                        spect[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray();
                                        break;
                                }
                                break;
                            // Velocity: one integration step divides power by ω^2. A velocity
                            // channel becomes m^2, and an acceleration channel becomes (m/s)^2.
                            case -1: // Velocity
                                switch (spect[i].Comment2)
                                {
                                    case "Autospectrum - Power [m^2]":
                                        spect[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray();
                                        break;
                                    case "Autospectrum - Power [(m/s)^2]":
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            // Example at 100 Hz: ω ≈ 628.3 and ω^2 ≈ 394800, so a
                                            // velocity power of 1 becomes about 2.5e-6 m^2.
                                            spect[i].Amplitude[j] = waveformstreamingFFTProcessing.AutoSpectrum.Column(i)[j] * 1.0 / Math.Pow(pulse, 2);
                                        }
                                        spect[i].Comment2 = "Autospectrum - Power [m^2]";
                                        break;
                                    case "Autospectrum - Power [(m/s^2)^2]":
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            spect[i].Amplitude[j] = waveformstreamingFFTProcessing.AutoSpectrum.Column(i)[j] * 1.0 / Math.Pow(pulse, 2);
                                        }
                                        spect[i].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                        break;
                                    default:
                                        spect[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray();
                                        break;
                                }
                                break;
                            // Acceleration: no conversion; every channel keeps its raw column and
                            // label.
                            case 0: // Acceleration
                                spect[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray();
                                break;
                            // Jerk: power is multiplied by ω^2, turning displacement into velocity
                            // and velocity into acceleration. Acceleration channels are left as
                            // they are.
                            case 1: // Jerk
                                switch (spect[i].Comment2)
                                {
                                    case "Autospectrum - Power [m^2]":
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            spect[i].Amplitude[j] = waveformstreamingFFTProcessing.AutoSpectrum.Column(i)[j] * Math.Pow(pulse, 2);
                                        }
                                        spect[i].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                        break;
                                    case "Autospectrum - Power [(m/s)^2]":
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            spect[i].Amplitude[j] = waveformstreamingFFTProcessing.AutoSpectrum.Column(i)[j] * Math.Pow(pulse, 2);
                                        }
                                        spect[i].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                        break;
                                    case "Autospectrum - Power [(m/s^2)^2]":
                                        spect[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray();
                                        break;
                                    default:
                                        spect[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray();
                                        break;
                                }
                                break;
                            // Snap: displacement power is multiplied by ω^4 and relabelled as
                            // acceleration; velocity and acceleration pass through.
                            case 2: // Snap
                                switch (spect[i].Comment2)
                                {
                                    case "Autospectrum - Power [m^2]":
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            spect[i].Amplitude[j] = waveformstreamingFFTProcessing.AutoSpectrum.Column(i)[j] * Math.Pow(pulse, 4);
                                        }
                                        spect[i].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                        break;
                                    case "Autospectrum - Power [(m/s)^2]":
                                        spect[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray();
                                        break;
                                    case "Autospectrum - Power [(m/s^2)^2]":
                                        spect[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray();
                                        break;
                                    default:
                                        spect[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray();
                                        break;
                                }
                                break;
                        }
                    }

                    // end
                    spectraData = new double[frequencies.Count, spect.Length];
                    // spectraData is frequency rows by channel columns, the transpose of the
                    // per-channel Amplitude arrays.
                    for (int i = 0; i < spect.Length; ++i)
                    {
                        for (int j = 0; j < frequencies.Count; ++j)
                        {
                            spectraData[j, i] = spect[i].Amplitude[j];
                        }
                    }

                    // Autospectra go in the second argument; the other result kinds are null in
                    // this mode.
                    OnTestResultsAvailable(frequencies.ToArray(), spectraData, null, null, null, null);

                    //*****************
                    // Save Data File
                    //*****************
                    folderName = applicationSettings.DataFolder;
                    // Result files go to the data folder, which is created if missing.
                    if (!Directory.Exists(folderName)) Directory.CreateDirectory(folderName);
                    // One timestamp is taken, so every file written in this case carries the same
                    // time in its name.
                    now = DateTime.Now;
                    switch (waveformStreamingTestSettings.ResultFileFormatType)
                    {
                        case ResultFileFormatTypes.XML:
                            // XML writes the AutoSpectrumData array directly, with its converted
                            // amplitudes and labels.
                            XmlSerializer serializeData = new XmlSerializer(typeof(AutoSpectrumData[]));
                            using (StreamWriter sw = new StreamWriter(folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Results.xml", false))
                            {
                                serializeData.Serialize(sw, spect);
                            }
                            break;
                        case ResultFileFormatTypes.CSV:
                            response = "";
                            refName = "";
                            // CSV layout: Name, Comment1 and Comment2 rows with one column per
                            // channel, a blank row, a header row with units taken from Comment2,
                            // then one row per frequency.
                            TextWriter resultsFileCSV = new StreamWriter(folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Spectra.csv");

                            refName = "Name";
                            for (int i = 0; i < spect.Length; ++i)
                            {
                                refName = refName + "," + spect[i].Name;
                            }
                            resultsFileCSV.WriteLine(refName);

                            refName = "Comment1";
                            for (int i = 0; i < spect.Length; ++i)
                            {
                                refName = refName + "," + spect[i].Comment1;
                            }
                            resultsFileCSV.WriteLine(refName);

                            refName = "Comment2";
                            for (int i = 0; i < spect.Length; ++i)
                            {
                                refName = refName + "," + spect[i].Comment2;
                            }
                            resultsFileCSV.WriteLine(refName);

                            resultsFileCSV.WriteLine();

                            refName = "Frequency [Hz]";
                            for (int i = 0; i < spect.Length; ++i)
                            {
                                // Strips the label prefix and the closing bracket. Example:
                                // "Autospectrum - Power [(m/s^2)^2]" gives (m/s^2)^2.
                                response = spect[i].Comment2.Replace("Autospectrum - Power [", "").Replace("]", "");
                                refName = refName + ",Amplitude [" + response + "]";
                            }
                            resultsFileCSV.WriteLine(refName);

                            // Each data row starts with the frequency, followed by one amplitude
                            // per channel in spect order.
                            for (int i = 0; i < frequencies.Count; ++i)
                            {
                                refName = frequencies[i].ToString();
                                for (int j = 0; j < spect.Length; ++j)
                                {
                                    refName = refName + "," + spect[j].Amplitude[i].ToString();
                                }
                                resultsFileCSV.WriteLine(refName);
                            }

                            // Flush and Close write out the buffered rows before the writer is set
                            // to null.
                            resultsFileCSV.Flush();
                            resultsFileCSV.Close();
                            resultsFileCSV = null;
                            break;
                        case ResultFileFormatTypes.MATLAB:
                            // The first call (append false) creates the .mat file with the
                            // frequency vector.
                            Export.MatlabBinaryArray(frequencies.ToArray(), "frequency", folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Spectra.mat", false);
                            for (int i = 0; i < spect.Length; ++i)
                            {
                                // Each channel is appended as data_ plus its name, with spaces
                                // turned into underscores. Example: a channel "Mic 1" becomes the
                                // variable data_Mic_1.
                                Export.MatlabBinaryArray(spect[i].Amplitude, "data_" + spect[i].Name.Replace(" ", "_"), folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Spectra.mat", true);
                            }
                            break;
                    }
                    break;

                // Phase Assigned Spectra: cross-spectra and phase-assigned spectra are enabled,
                // FRF, coherence and principal force are disabled.
                case MeasurementModeTypes.PhaseAssignedSpectra:

                    OnFeedback("PROCESS", "Calculating Phase Assigned Spectra...");

                    waveformStreamingTestSettings.AnalysisFFTSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
                    waveformStreamingTestSettings.AnalysisFFTSettings.AveragingTime = (double)sampleCount / (double)waveformStreamingTestSettings.AnalysisFFTSettings.SamplingFrequency;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum = true;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcPhaseAssignedSpectrum = true;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcFRF = false;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence = false;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcPrincipalForce = false;
                    waveformStreamingTestSettings.AnalysisFFTSettings.ReferenceSignalsIndexes = null;
                    // Each cross-channel couple is passed to the processor as a (response id,
                    // reference id) pair. This needs crossChannels to be non-null; a null list
                    // throws here.
                    waveformStreamingTestSettings.AnalysisFFTSettings.RespRefCouples = new (int resp, int refer)[crossChannels.Count];
                    for (int i = 0; i < crossChannels.Count; ++i)
                    {
                        waveformStreamingTestSettings.AnalysisFFTSettings.RespRefCouples[i] = (crossChannels[i].RespId, crossChannels[i].RefId);
                    }

                    // The settings are saved again with this mode's flags and couples before the
                    // processor is built.
                    serializeSettings = new XmlSerializer(typeof(WaveformStreamingTestSettings));
                    using (StreamWriter sw = new StreamWriter(userAppDataPath + @"\Waveform Streaming Test Settings.xml", false))
                    {
                        serializeSettings.Serialize(sw, waveformStreamingTestSettings);
                    }

                    // Same block loop as in Spectra: offsets from Overlaping.Calculate_Offset,
                    // byte positioning, de-interleaving into columns.
                    waveformstreamingFFTProcessing = new MultiSIMOFFTProcessing(waveformStreamingTestSettings.AnalysisFFTSettings, activeChannels.Count);
                    totalAverages = waveformstreamingFFTProcessing.Settings.Averages;
                    waveformstreamingFFTProcessing.ResultsUpdated += WaveformstreamingFFTProcessing_ResultsUpdated;

                    input = new float[activeChannels.Count * waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize];
                    inputBlock = Matrix<double>.Build.Dense(waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize, activeChannels.Count);
                    for (int i = 1; i <= waveformStreamingTestSettings.AnalysisFFTSettings.Averages; ++i)
                    {
                        int offset = Overlaping.Calculate_Offset(i, waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize, waveformStreamingTestSettings.AnalysisFFTSettings.Overlap);
                        waveFileReader.Position = 4 * activeChannels.Count * offset;
                        sampleProviderFinal.Read(input, 0, activeChannels.Count * waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize);
                        for (int j = 0; j < activeChannels.Count * waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize; ++j)
                        {
                            int m = j % activeChannels.Count;
                            int l = j / activeChannels.Count;
                            inputBlock[l, m] = input[j];
                        }
                        waveformstreamingFFTProcessing.Processing(inputBlock);
                        // The phase-assigned spectrum goes in its own slot and the other optional
                        // results stay null.
                        OnMultiSIMOFFTProcessingResultsUpdated(i, waveformStreamingTestSettings.AnalysisFFTSettings.Averages, offset / deviceCapabilities.SampleRate, 0, waveformstreamingFFTProcessing.TimeAxis.ToArray(), waveformstreamingFFTProcessing.FrequencyAxis.ToArray(), waveformstreamingFFTProcessing.TimeBlock.ToArray(), waveformstreamingFFTProcessing.AutoSpectrum.ToArray(), null, null, waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.ToArray(), null, null);
                    }

                    // The handler is detached and the combined file released once all averages are
                    // processed.
                    waveformstreamingFFTProcessing.ResultsUpdated -= WaveformstreamingFFTProcessing_ResultsUpdated;
                    waveFileReader.Close();
                    waveFileReader.Dispose();
                    waveFileReader = null;

                    // Prepare frequency axis
                    frequencies = new List<double>();
                    for (int i = 0; i < waveformstreamingFFTProcessing.FrequencyAxis.Count; ++i)
                    {
                        frequencies.Add(waveformstreamingFFTProcessing.FrequencyAxis[i]);
                    }

                    // Create phase assigned spectra datas
                    pspect = new PhaseAssignedSpectrumData[activeChannels.Count];

                    // response and refName are reset once before the loop, not per channel.
                    respName = "";
                    response = "";
                    refName = "";
                    reference = "";

                    for (int i = 0; i < activeChannels.Count; ++i)
                    {
                        // One entry per active channel, indexed like the columns of the
                        // processor's ResponsePhaseAssignedSpectrum.
                        respName = activeChannels[i].ChannelName;
                        // When a couple names this channel as its response, the entry is named
                        // "response - reference"; otherwise it carries only the channel name.
                        if (crossChannels.Find(x => x.RespChannelName == activeChannels[i].ChannelName) != null)
                        {
                            refName = crossChannels.Find(x => x.RespChannelName == activeChannels[i].ChannelName).RefChannelName;
                        }
                        else
                        {
                            refName = "";
                        }
                        // response takes the channel's unit: from OutputChannels with /V removed,
                        // or from InputChannels with mV/ removed. If both lists hold the name the
                        // input wins, and if neither does the value from the previous channel
                        // remains.
                        if (OutputChannels.Find(x => x.Name == activeChannels[i].ChannelName) != null)
                        {
                            response = OutputChannels.Find(x => x.Name == activeChannels[i].ChannelName).SensitivityUnit.Replace("/V", "");
                        }
                        if (InputChannels.Find(x => x.Name == activeChannels[i].ChannelName) != null)
                        {
                            response = InputChannels.Find(x => x.Name == activeChannels[i].ChannelName).SensitivityUnit.Replace("mV/", "");
                        }
                        if (OutputChannels.Find(x => x.Name == refName) != null)
                        {
                            reference = OutputChannels.Find(x => x.Name == refName).SensitivityUnit.Replace("/V", "");
                        }
                        if (refName == "") pspect[i] = new PhaseAssignedSpectrumData(respName, frequencies.Count);
                        else pspect[i] = new PhaseAssignedSpectrumData(respName + " - " + refName, frequencies.Count);
                        // Same unit normalization as for autospectra: ² becomes ^2 and units
                        // containing a slash are put in parentheses.
                        response = response.Replace("²", "^2");
                        if (response.Contains("/") && !response.StartsWith("(") && !response.EndsWith(")")) response = "(" + response + ")";
                        pspect[i].Comment1 = "Waveform Streaming Test";
                        pspect[i].Comment2 = "Phase Assigned Spectrum - Power [" + response + "^2]";
                        // Frequencies are set after construction, so each entry holds its own copy
                        // of the axis.
                        pspect[i].Frequencies = frequencies.ToArray();

                        // Phase-assigned values are complex, so conversion divides or multiplies
                        // by jω instead of ω. Dividing twice by jω multiplies by -1/ω^2, a sign
                        // flip; four times gives 1/ω^4. Example at 10 Hz: (j·62.83)^2 ≈ -3948.
                        switch (applicationSettings.IntegrateDifferentiate)
                        {
                            // Displacement: only acceleration channels are converted, dividing by
                            // (jω)^4, which equals ω^4 for positive ω.
                            case -2: // Displacement: 1/(2*pi*f)^4 = 1/(4*Pi^4)*1/f^4
                                switch (pspect[i].Comment2)
                                {
                                    case "Phase Assigned Spectrum - Power [m^2]":
                                        pspect[i].Real = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real().ToArray();
                                        pspect[i].Imaginary = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary().ToArray();
                                        break;
                                    case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                        pspect[i].Real = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real().ToArray();
                                        pspect[i].Imaginary = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary().ToArray();
                                        break;
                                    case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                        // Writes into Real and Imaginary by index, so both arrays
                                        // must already be sized to the frequency count by the
                                        // constructor.
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            pspect[i].Real[j] = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real()[j];
                                            pspect[i].Imaginary[j] = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary()[j];
                                            // Rebuilds the complex value, applies the factor and
                                            // stores both parts back. A 0 Hz bin divides by zero
                                            // and gives a non-finite value.
                                            Complex comp = new Complex(pspect[i].Real[j], pspect[i].Imaginary[j]);
                                            comp = comp / new Complex(0, pulse) / new Complex(0, pulse) / new Complex(0, pulse) / new Complex(0, pulse);
                                            pspect[i].Real[j] = comp.Real;
                                            pspect[i].Imaginary[j] = comp.Imaginary;
                                        }
                                        pspect[i].Comment2 = "Phase Assigned Spectrum - Power [m^2]";
                                        break;
                                    default:
                                        pspect[i].Real = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real().ToArray();
                                        pspect[i].Imaginary = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary().ToArray();
                                        break;
                                }
                                break;
                            // Velocity: velocity and acceleration channels are each divided once
                            // by (jω)^2, i.e. multiplied by -1/ω^2, and relabelled one unit down.
                            case -1: // Velocity: 1/(2*pi*f)^2 = 1/(4*Pi^2)*1/f^2
                                switch (pspect[i].Comment2)
                                {
                                    case "Phase Assigned Spectrum - Power [m^2]":
                                        pspect[i].Real = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real().ToArray();
                                        pspect[i].Imaginary = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary().ToArray();
                                        break;
                                    case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            pspect[i].Real[j] = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real()[j];
                                            pspect[i].Imaginary[j] = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary()[j];
                                            Complex comp = new Complex(pspect[i].Real[j], pspect[i].Imaginary[j]);
                                            comp = comp / new Complex(0, pulse) / new Complex(0, pulse);
                                            pspect[i].Real[j] = comp.Real;
                                            pspect[i].Imaginary[j] = comp.Imaginary;
                                        }
                                        pspect[i].Comment2 = "Phase Assigned Spectrum - Power [m^2]";
                                        break;
                                    case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            pspect[i].Real[j] = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real()[j];
                                            pspect[i].Imaginary[j] = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary()[j];
                                            Complex comp = new Complex(pspect[i].Real[j], pspect[i].Imaginary[j]);
                                            comp = comp / new Complex(0, pulse) / new Complex(0, pulse);
                                            pspect[i].Real[j] = comp.Real;
                                            pspect[i].Imaginary[j] = comp.Imaginary;
                                        }
                                        pspect[i].Comment2 = "Phase Assigned Spectrum - Power [(m/s)^2]";
                                        break;
                                    default:
                                        pspect[i].Real = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real().ToArray();
                                        pspect[i].Imaginary = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary().ToArray();
                                        break;
                                }
                                break;
                            // Acceleration: the raw real and imaginary columns are copied
                            // unchanged.
                            case 0: // Acceleration
                                pspect[i].Real = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real().ToArray();
                                pspect[i].Imaginary = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary().ToArray();
                                break;
                            // Jerk: each conversion here multiplies by jω twice, i.e. by -ω^2,
                            // moving displacement to velocity and velocity to acceleration.
                            case 1: // Jerk: 2*pi*f
                                switch (pspect[i].Comment2)
                                {
                                    case "Phase Assigned Spectrum - Power [m^2]":
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            pspect[i].Real[j] = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real()[j];
                                            pspect[i].Imaginary[j] = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary()[j];
                                            Complex comp = new Complex(pspect[i].Real[j], pspect[i].Imaginary[j]);
                                            comp = comp * new Complex(0, pulse) * new Complex(0, pulse);
                                            pspect[i].Real[j] = comp.Real;
                                            pspect[i].Imaginary[j] = comp.Imaginary;
                                        }
                                        pspect[i].Comment2 = "Phase Assigned Spectrum - Power [(m/s)^2]";
                                        break;
                                    case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            pspect[i].Real[j] = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real()[j];
                                            pspect[i].Imaginary[j] = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary()[j];
                                            Complex comp = new Complex(pspect[i].Real[j], pspect[i].Imaginary[j]);
                                            comp = comp * new Complex(0, pulse) * new Complex(0, pulse);
                                            pspect[i].Real[j] = comp.Real;
                                            pspect[i].Imaginary[j] = comp.Imaginary;
                                        }
                                        pspect[i].Comment2 = "Phase Assigned Spectrum - Power [(m/s^2)^2]";
                                        break;
                                    case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                        pspect[i].Real = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real().ToArray();
                                        pspect[i].Imaginary = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary().ToArray();
                                        break;
                                    default:
                                        pspect[i].Real = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real().ToArray();
                                        pspect[i].Imaginary = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary().ToArray();
                                        break;
                                }
                                break;
                            // Snap: displacement is multiplied by (jω)^4 = ω^4 and relabelled as
                            // acceleration; other units pass through.
                            case 2: // Snap: (2*pi*f)^4
                                switch (pspect[i].Comment2)
                                {
                                    case "Phase Assigned Spectrum - Power [m^2]":
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            pspect[i].Real[j] = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real()[j];
                                            pspect[i].Imaginary[j] = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary()[j];
                                            Complex comp = new Complex(pspect[i].Real[j], pspect[i].Imaginary[j]);
                                            comp = comp * new Complex(0, pulse) * new Complex(0, pulse) * new Complex(0, pulse) * new Complex(0, pulse);
                                            pspect[i].Real[j] = comp.Real;
                                            pspect[i].Imaginary[j] = comp.Imaginary;
                                        }
                                        pspect[i].Comment2 = "Phase Assigned Spectrum - Power [(m/s^2)^2]";
                                        break;
                                    case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                        pspect[i].Real = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real().ToArray();
                                        pspect[i].Imaginary = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary().ToArray();
                                        break;
                                    case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                        pspect[i].Real = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real().ToArray();
                                        pspect[i].Imaginary = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary().ToArray();
                                        break;
                                    default:
                                        pspect[i].Real = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real().ToArray();
                                        pspect[i].Imaginary = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary().ToArray();
                                        break;
                                }
                                break;
                        }
                    }

                    // end
                    complexData = new Complex[frequencies.Count, pspect.Length];
                    // Complex matrix of frequency rows by channel columns, rebuilt from the
                    // converted real and imaginary parts.
                    for (int i = 0; i < pspect.Length; ++i)
                    {
                        for (int j = 0; j < frequencies.Count; ++j)
                        {
                            complexData[j, i] = new Complex(pspect[i].Real[j], pspect[i].Imaginary[j]);
                        }
                    }

                    // Phase-assigned spectra go in the fourth argument; all other result kinds are
                    // null.
                    OnTestResultsAvailable(frequencies.ToArray(), null, null, complexData, null, null);

                    //*****************
                    // Save Data File
                    //*****************
                    folderName = applicationSettings.DataFolder;
                    if (!Directory.Exists(folderName)) Directory.CreateDirectory(folderName);
                    now = DateTime.Now;
                    switch (waveformStreamingTestSettings.ResultFileFormatType)
                    {
                        case ResultFileFormatTypes.XML:
                            // XML serializes the PhaseAssignedSpectrumData array directly.
                            XmlSerializer serializeData = new XmlSerializer(typeof(PhaseAssignedSpectrumData[]));
                            using (StreamWriter sw = new StreamWriter(folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Results.xml", false))
                            {
                                serializeData.Serialize(sw, pspect);
                            }
                            break;
                        case ResultFileFormatTypes.CSV:
                            response = "";
                            refName = "";
                            // In the complex CSV each channel takes four columns (real, imaginary,
                            // amplitude, phase in degrees), so the name and comment rows pad every
                            // entry with three empty fields.
                            TextWriter resultsFileCSV = new StreamWriter(folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Phase Assigned Spectra.csv");

                            refName = "Name";
                            for (int i = 0; i < pspect.Length; ++i)
                            {
                                refName = refName + "," + pspect[i].Name + ",,,";
                            }
                            resultsFileCSV.WriteLine(refName);

                            refName = "Comment1";
                            for (int i = 0; i < pspect.Length; ++i)
                            {
                                refName = refName + "," + pspect[i].Comment1 + ",,,";
                            }
                            resultsFileCSV.WriteLine(refName);

                            refName = "Comment2";
                            for (int i = 0; i < pspect.Length; ++i)
                            {
                                refName = refName + "," + pspect[i].Comment2 + ",,,";
                            }
                            resultsFileCSV.WriteLine(refName);

                            resultsFileCSV.WriteLine();

                            refName = "Frequency [Hz]";
                            for (int i = 0; i < pspect.Length; ++i)
                            {
                                // Example: "Phase Assigned Spectrum - Power [m^2]" gives m^2 as
                                // the unit in the headers.
                                response = pspect[i].Comment2.Replace("Phase Assigned Spectrum - Power [", "").Replace("]", "");
                                refName = refName + ",Real [" + response + "]";
                                refName = refName + ",Imaginary [" + response + "]";
                                refName = refName + ",Amplitude [" + response + "]";
                                refName = refName + ",Phase [degrees]";
                            }
                            resultsFileCSV.WriteLine(refName);

                            for (int i = 0; i < frequencies.Count; ++i)
                            {
                                refName = frequencies[i].ToString();
                                for (int j = 0; j < pspect.Length; ++j)
                                {
                                    refName = refName + "," + pspect[j].Real[i].ToString();
                                    refName = refName + "," + pspect[j].Imaginary[i].ToString();
                                    // Amplitude and phase are computed by the data object from its
                                    // stored parts; the true argument selects degrees, matching
                                    // the header.
                                    refName = refName + "," + pspect[j].GetAmplitude(i).ToString();
                                    refName = refName + "," + pspect[j].GetPhase(i, true).ToString();
                                }
                                resultsFileCSV.WriteLine(refName);
                            }

                            resultsFileCSV.Flush();
                            resultsFileCSV.Close();
                            resultsFileCSV = null;
                            break;
                        case ResultFileFormatTypes.MATLAB:
                            // The .mat file is created with the frequency vector, then each
                            // channel is appended as a complex vector.
                            Export.MatlabBinaryArray(frequencies.ToArray(), "frequency", folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Phase Assigned Spectra.mat", false);
                            for (int i = 0; i < pspect.Length; ++i)
                            {
                                // A complex vector is rebuilt from Real and Imaginary for each
                                // channel before it is appended.
                                Vector<Complex> comp = Vector<Complex>.Build.Dense(frequencies.Count);
                                for (int j = 0; j < frequencies.Count; ++j)
                                {
                                    comp[j] = new Complex(pspect[i].Real[j], pspect[i].Imaginary[j]);
                                }
                                Export.MatlabBinaryArray(comp, "data_" + pspect[i].Name.Replace(" ", "_"), folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Phase Assigned Spectra.mat", true);
                            }
                            break;
                    }
                    break;

                // FRF: FRFs are always computed. CalcCrossSpectrum and CalcOrdinaryCoherence are
                // not reset here, so they keep the user's choice and decide which extra results
                // are built, raised and saved.
                case MeasurementModeTypes.FRF:

                    OnFeedback("PROCESS", "Calculating FRFs...");

                    waveformStreamingTestSettings.AnalysisFFTSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
                    waveformStreamingTestSettings.AnalysisFFTSettings.AveragingTime = (double)sampleCount / (double)waveformStreamingTestSettings.AnalysisFFTSettings.SamplingFrequency;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcPhaseAssignedSpectrum = false;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcFRF = true;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcPrincipalForce = false;
                    waveformStreamingTestSettings.AnalysisFFTSettings.ReferenceSignalsIndexes = null;
                    // Couples are passed to the processor as (response id, reference id) pairs, as
                    // in the phase-assigned mode; crossChannels must not be null.
                    waveformStreamingTestSettings.AnalysisFFTSettings.RespRefCouples = new (int resp, int refer)[crossChannels.Count];
                    for (int i = 0; i < crossChannels.Count; ++i)
                    {
                        waveformStreamingTestSettings.AnalysisFFTSettings.RespRefCouples[i] = (crossChannels[i].RespId, crossChannels[i].RefId);
                    }

                    // The settings file is written with the FRF flags before processing.
                    serializeSettings = new XmlSerializer(typeof(WaveformStreamingTestSettings));
                    using (StreamWriter sw = new StreamWriter(userAppDataPath + @"\Waveform Streaming Test Settings.xml", false))
                    {
                        serializeSettings.Serialize(sw, waveformStreamingTestSettings);
                    }

                    waveformstreamingFFTProcessing = new MultiSIMOFFTProcessing(waveformStreamingTestSettings.AnalysisFFTSettings, activeChannels.Count);
                    totalAverages = waveformstreamingFFTProcessing.Settings.Averages;
                    waveformstreamingFFTProcessing.ResultsUpdated += WaveformstreamingFFTProcessing_ResultsUpdated;

                    input = new float[activeChannels.Count * waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize];
                    inputBlock = Matrix<double>.Build.Dense(waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize, activeChannels.Count);
                    // Same overlapped block loop as the other FFT modes.
                    for (int i = 1; i <= waveformStreamingTestSettings.AnalysisFFTSettings.Averages; ++i)
                    {
                        int offset = Overlaping.Calculate_Offset(i, waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize, waveformStreamingTestSettings.AnalysisFFTSettings.Overlap);
                        waveFileReader.Position = 4 * activeChannels.Count * offset;
                        sampleProviderFinal.Read(input, 0, activeChannels.Count * waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize);
                        for (int j = 0; j < activeChannels.Count * waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize; ++j)
                        {
                            int m = j % activeChannels.Count;
                            int l = j / activeChannels.Count;
                            inputBlock[l, m] = input[j];
                        }
                        waveformstreamingFFTProcessing.Processing(inputBlock);
                        // The FRF matrix goes in its own slot of the progress event; the
                        // cross-spectrum and coherence slots stay null during processing.
                        OnMultiSIMOFFTProcessingResultsUpdated(i, waveformStreamingTestSettings.AnalysisFFTSettings.Averages, offset / deviceCapabilities.SampleRate, 0, waveformstreamingFFTProcessing.TimeAxis.ToArray(), waveformstreamingFFTProcessing.FrequencyAxis.ToArray(), waveformstreamingFFTProcessing.TimeBlock.ToArray(), waveformstreamingFFTProcessing.AutoSpectrum.ToArray(), null, null, null, waveformstreamingFFTProcessing.Frf.ToArray(), null);
                    }

                    waveformstreamingFFTProcessing.ResultsUpdated -= WaveformstreamingFFTProcessing_ResultsUpdated;
                    waveFileReader.Close();
                    waveFileReader.Dispose();
                    waveFileReader = null;

                    // Prepare frequency axis
                    frequencies = new List<double>();
                    for (int i = 0; i < waveformstreamingFFTProcessing.FrequencyAxis.Count; ++i)
                    {
                        frequencies.Add(waveformstreamingFFTProcessing.FrequencyAxis[i]);
                    }

                    // Create auto-spectrum datas
                    spect = new AutoSpectrumData[activeChannels.Count];
                    // Autospectra are built and converted exactly as in the Spectra case. n was
                    // declared in that case and is reused through the shared switch scope.
                    n = 0;
                    for (int i = 0; i < OutputChannels.Count; ++i)
                    {
                        if (OutputChannels[i].IsActive == true && OutputChannels[i].SignalType == GeneratorSignalType.WaveformStreaming)
                        {
                            spect[n] = new AutoSpectrumData(OutputChannels[i].Name, frequencies.ToArray());
                            spect[n].Comment1 = "Waveform Streaming Test";
                            string name1 = OutputChannels[i].SensitivityUnit.Replace("/V", "");
                            name1 = name1.Replace("²", "^2");
                            if (name1.Contains("/") && !name1.StartsWith("(") && !name1.EndsWith(")")) name1 = "(" + name1 + ")";
                            spect[n].Comment2 = "Autospectrum - Power [" + name1 + "^2]";
                            ++n;
                        }
                    }
                    for (int i = 0; i < InputChannels.Count; ++i)
                    {
                        if (InputChannels[i].IsActive == true)
                        {
                            spect[n] = new AutoSpectrumData(InputChannels[i].Name, frequencies.ToArray());
                            spect[n].Comment1 = "Waveform Streaming Test";
                            string name1 = InputChannels[i].SensitivityUnit.Replace("mV/", "");
                            name1 = name1.Replace("²", "^2");
                            if (name1.Contains("/") && !name1.StartsWith("(") && !name1.EndsWith(")")) name1 = "(" + name1 + ")";
                            spect[n].Comment2 = "Autospectrum - Power [" + name1 + "^2]";
                            ++n;
                        }
                    }

                    // Complete autospectra
                    for (int i = 0; i < activeChannels.Count; ++i)
                    {
                        // Same ω-power conversion of autospectra as in the Spectra case, keyed on
                        // the Comment2 label.
                        switch (applicationSettings.IntegrateDifferentiate)
                        {
                            case -2: // Displacement
                                switch (spect[i].Comment2)
                                {
                                    case "Autospectrum - Power [m^2]":
                                        spect[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray();
                                        break;
                                    case "Autospectrum - Power [(m/s)^2]":
                                        spect[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray();
                                        break;
                                    case "Autospectrum - Power [(m/s^2)^2]":
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            spect[i].Amplitude[j] = waveformstreamingFFTProcessing.AutoSpectrum.Column(i)[j] * 1.0 / Math.Pow(pulse, 4);
                                        }
                                        spect[i].Comment2 = "Autospectrum - Power [m^2]";
                                        break;
                                    default:
                                        spect[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray();
                                        break;
                                }
                                break;
                            case -1: // Velocity
                                switch (spect[i].Comment2)
                                {
                                    case "Autospectrum - Power [m^2]":
                                        spect[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray();
                                        break;
                                    case "Autospectrum - Power [(m/s)^2]":
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            spect[i].Amplitude[j] = waveformstreamingFFTProcessing.AutoSpectrum.Column(i)[j] * 1.0 / Math.Pow(pulse, 2);
                                        }
                                        spect[i].Comment2 = "Autospectrum - Power [m^2]";
                                        break;
                                    case "Autospectrum - Power [(m/s^2)^2]":
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            spect[i].Amplitude[j] = waveformstreamingFFTProcessing.AutoSpectrum.Column(i)[j] * 1.0 / Math.Pow(pulse, 2);
                                        }
                                        spect[i].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                        break;
                                    default:
                                        spect[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray();
                                        break;
                                }
                                break;
                            case 0: // Acceleration
                                spect[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray();
                                break;
                            case 1: // Jerk
                                switch (spect[i].Comment2)
                                {
                                    case "Autospectrum - Power [m^2]":
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            spect[i].Amplitude[j] = waveformstreamingFFTProcessing.AutoSpectrum.Column(i)[j] * Math.Pow(pulse, 2);
                                        }
                                        spect[i].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                        break;
                                    case "Autospectrum - Power [(m/s)^2]":
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            spect[i].Amplitude[j] = waveformstreamingFFTProcessing.AutoSpectrum.Column(i)[j] * Math.Pow(pulse, 2);
                                        }
                                        spect[i].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                        break;
                                    case "Autospectrum - Power [(m/s^2)^2]":
                                        spect[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray();
                                        break;
                                    default:
                                        spect[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray();
                                        break;
                                }
                                break;
                            case 2: // Snap
                                switch (spect[i].Comment2)
                                {
                                    case "Autospectrum - Power [m^2]":
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            spect[i].Amplitude[j] = waveformstreamingFFTProcessing.AutoSpectrum.Column(i)[j] * Math.Pow(pulse, 4);
                                        }
                                        spect[i].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                        break;
                                    case "Autospectrum - Power [(m/s)^2]":
                                        spect[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray();
                                        break;
                                    case "Autospectrum - Power [(m/s^2)^2]":
                                        spect[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray();
                                        break;
                                    default:
                                        spect[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray();
                                        break;
                                }
                                break;
                        }
                    }

                    // Create cross-spectrum datas
                    cspect = new CrossSpectrumData[crossChannels.Count];

                    // cspect always has one slot per couple, but the slots are filled only when
                    // cross-spectra are enabled. The array length still sets the width of the
                    // complex result matrix below.
                    if (waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum == true)
                    {
                        respName = "";
                        response = "";
                        refName = "";
                        reference = "";
                        for (int i = 0; i < crossChannels.Count; ++i)
                        {
                            // Couple i lines up with column i of the processor's cross-spectrum,
                            // FRF and coherence results, since the couples were passed to it in
                            // this order.
                            respName = crossChannels[i].RespChannelName;
                            refName = crossChannels[i].RefChannelName;

                            // Unit lookup for both sides of the couple: outputs drop /V, inputs
                            // drop mV/, an input with the same name wins, and a name found in
                            // neither list keeps the previous couple's unit.
                            if (OutputChannels.Find(x => x.Name == respName) != null)
                            {
                                response = OutputChannels.Find(x => x.Name == respName).SensitivityUnit.Replace("/V", "");
                            }
                            if (InputChannels.Find(x => x.Name == respName) != null)
                            {
                                response = InputChannels.Find(x => x.Name == respName).SensitivityUnit.Replace("mV/", "");
                            }
                            if (OutputChannels.Find(x => x.Name == refName) != null)
                            {
                                reference = OutputChannels.Find(x => x.Name == refName).SensitivityUnit.Replace("/V", "");
                            }
                            if (InputChannels.Find(x => x.Name == refName) != null)
                            {
                                reference = InputChannels.Find(x => x.Name == refName).SensitivityUnit.Replace("mV/", "");
                            }

                            cspect[i] = new CrossSpectrumData(respName + " - " + refName, frequencies.Count);
                            cspect[i].Comment1 = "Waveform Streaming Test";
                            response = response.Replace("²", "^2");
                            if (response.Contains("/") && !response.StartsWith("(") && !response.EndsWith(")")) response = "(" + response + ")";
                            reference = reference.Replace("²", "^2");
                            if (reference.Contains("/") && !reference.StartsWith("(") && !reference.EndsWith(")")) reference = "(" + reference + ")";
                            // The cross-spectrum unit is response.reference, for example
                            // [(m/s^2).(m/s^2)] for two accelerometers.
                            cspect[i].Comment2 = "Cross-spectrum - [" + response + "." + reference + "]";
                            cspect[i].Frequencies = frequencies.ToArray();
                            cspect[i].Real = waveformstreamingFFTProcessing.ResponseCrossSpectrum.Column(i).Real().ToArray();
                            cspect[i].Imaginary = waveformstreamingFFTProcessing.ResponseCrossSpectrum.Column(i).Imaginary().ToArray();

                            // One complex factor per frequency, starting at 1. It collects the
                            // response and reference conversions and is applied once at the end.
                            Vector<Complex> multiplier = Vector<Complex>.Build.Dense(frequencies.Count, new Complex(1, 0));

                            // Save units
                            string newResponse = response, newReference = reference;

                            // Complete frequency wise, the cross-spectra
                            // with integration or differentiation
                            switch (applicationSettings.IntegrateDifferentiate)
                            {
                                // Displacement: an acceleration response or reference each divides
                                // the factor by (jω)^2. Both together divide by (jω)^4 = ω^4.
                                // Velocity and displacement sides keep their units.
                                case -2: // Displacement
                                    switch (response)
                                    {
                                        case "m":
                                            newResponse = "m";
                                            break;
                                        case "(m/s)":
                                            newResponse = "(m/s)";
                                            break;
                                        case "(m/s^2)":
                                            newResponse = "m";
                                            for (int j = 0; j < frequencies.Count; ++j)
                                            {
                                                double pulse = 2.0 * Math.PI * frequencies[j];
                                                // 1/(jw) = -j/w
                                                multiplier[j] = multiplier[j] / new Complex(0, pulse) / new Complex(0, pulse);
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                    switch (reference)
                                    {
                                        case "m":
                                            newReference = "m";
                                            break;
                                        case "(m/s)":
                                            newReference = "(m/s)";
                                            break;
                                        case "(m/s^2)":
                                            newReference = "m";
                                            for (int j = 0; j < frequencies.Count; ++j)
                                            {
                                                double pulse = 2.0 * Math.PI * frequencies[j];
                                                // 1/(jw) = -j/w
                                                multiplier[j] = multiplier[j] / new Complex(0, pulse) / new Complex(0, pulse);
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                    // Applies the combined factor to every bin and rewrites both
                                    // parts in place.
                                    for (int j = 0; j < frequencies.Count; ++j)
                                    {
                                        Complex comp = new Complex(cspect[i].Real[j], cspect[i].Imaginary[j]);
                                        comp = comp * multiplier[j];
                                        cspect[i].Real[j] = comp.Real;
                                        cspect[i].Imaginary[j] = comp.Imaginary;
                                    }
                                    // The label is rebuilt from the converted units. Example: two
                                    // acceleration sides become [m.m].
                                    cspect[i].Comment2 = "Cross-spectrum - [" + newResponse + "." + newReference + "]";
                                    break;
                                // Velocity: a velocity or acceleration side is integrated once
                                // (divided by jω). Two such sides together multiply by -1/ω^2.
                                case -1: // Velocity
                                    switch (response)
                                    {
                                        case "m":
                                            newResponse = "m";
                                            break;
                                        case "(m/s)":
                                            newResponse = "m";
                                            for (int j = 0; j < frequencies.Count; ++j)
                                            {
                                                double pulse = 2.0 * Math.PI * frequencies[j];
                                                // 1/(jw) = -j/w
                                                multiplier[j] = multiplier[j] / new Complex(0, pulse);
                                            }
                                            break;
                                        case "(m/s^2)":
                                            newResponse = "(m/s)";
                                            for (int j = 0; j < frequencies.Count; ++j)
                                            {
                                                double pulse = 2.0 * Math.PI * frequencies[j];
                                                // 1/(jw) = -j/w
                                                multiplier[j] = multiplier[j] / new Complex(0, pulse);
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                    switch (reference)
                                    {
                                        case "m":
                                            newReference = "m";
                                            break;
                                        case "(m/s)":
                                            newReference = "m";
                                            for (int j = 0; j < frequencies.Count; ++j)
                                            {
                                                double pulse = 2.0 * Math.PI * frequencies[j];
                                                // 1/(jw) = -j/w
                                                multiplier[j] = multiplier[j] / new Complex(0, pulse);
                                            }
                                            break;
                                        case "(m/s^2)":
                                            newReference = "(m/s)";
                                            for (int j = 0; j < frequencies.Count; ++j)
                                            {
                                                double pulse = 2.0 * Math.PI * frequencies[j];
                                                // 1/(jw) = -j/w
                                                multiplier[j] = multiplier[j] / new Complex(0, pulse);
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                    for (int j = 0; j < frequencies.Count; ++j)
                                    {
                                        Complex comp = new Complex(cspect[i].Real[j], cspect[i].Imaginary[j]);
                                        comp = comp * multiplier[j];
                                        cspect[i].Real[j] = comp.Real;
                                        cspect[i].Imaginary[j] = comp.Imaginary;
                                    }
                                    cspect[i].Comment2 = "Cross-spectrum - [" + newResponse + "." + newReference + "]";
                                    break;
                                // Acceleration: the raw cross-spectrum columns are copied again,
                                // and Comment2 keeps the original units.
                                case 0: // Acceleration
                                    cspect[i].Real = waveformstreamingFFTProcessing.ResponseCrossSpectrum.Column(i).Real().ToArray();
                                    cspect[i].Imaginary = waveformstreamingFFTProcessing.ResponseCrossSpectrum.Column(i).Imaginary().ToArray();
                                    break;
                                // Jerk: displacement and velocity sides are differentiated once
                                // (multiplied by jω); acceleration sides stay as they are.
                                case 1: // Jerk
                                    switch (response)
                                    {
                                        case "m":
                                            newResponse = "(m/s)";
                                            for (int j = 0; j < frequencies.Count; ++j)
                                            {
                                                double pulse = 2.0 * Math.PI * frequencies[j];
                                                multiplier[j] = multiplier[j] * new Complex(0, pulse);
                                            }
                                            break;
                                        case "(m/s)":
                                            newResponse = "(m/s^2)";
                                            for (int j = 0; j < frequencies.Count; ++j)
                                            {
                                                double pulse = 2.0 * Math.PI * frequencies[j];
                                                multiplier[j] = multiplier[j] * new Complex(0, pulse);
                                            }
                                            break;
                                        case "(m/s^2)":
                                            newResponse = "(m/s^2)";
                                            break;
                                        default:
                                            break;
                                    }
                                    switch (reference)
                                    {
                                        case "m":
                                            newReference = "(m/s)";
                                            for (int j = 0; j < frequencies.Count; ++j)
                                            {
                                                double pulse = 2.0 * Math.PI * frequencies[j];
                                                multiplier[j] = multiplier[j] * new Complex(0, pulse);
                                            }
                                            break;
                                        case "(m/s)":
                                            newReference = "(m/s^2)";
                                            for (int j = 0; j < frequencies.Count; ++j)
                                            {
                                                double pulse = 2.0 * Math.PI * frequencies[j];
                                                multiplier[j] = multiplier[j] * new Complex(0, pulse);
                                            }
                                            break;
                                        case "(m/s^2)":
                                            newReference = "(m/s^2)";
                                            break;
                                        default:
                                            break;
                                    }
                                    for (int j = 0; j < frequencies.Count; ++j)
                                    {
                                        Complex comp = new Complex(cspect[i].Real[j], cspect[i].Imaginary[j]);
                                        comp = comp * multiplier[j];
                                        cspect[i].Real[j] = comp.Real;
                                        cspect[i].Imaginary[j] = comp.Imaginary;
                                    }
                                    cspect[i].Comment2 = "Cross-spectrum - [" + newResponse + "." + newReference + "]";
                                    break;
                                // Snap: displacement sides are multiplied by (jω)^2 = -ω^2 and
                                // relabelled as acceleration; velocity and acceleration keep their
                                // units.
                                case 2: // Snap
                                    switch (response)
                                    {
                                        case "m":
                                            newResponse = "(m/s^2)";
                                            for (int j = 0; j < frequencies.Count; ++j)
                                            {
                                                double pulse = 2.0 * Math.PI * frequencies[j];
                                                multiplier[j] = multiplier[j] * new Complex(0, pulse) * new Complex(0, pulse);
                                            }
                                            break;
                                        case "(m/s)":
                                            newResponse = "(m/s)";
                                            break;
                                        case "(m/s^2)":
                                            newResponse = "(m/s^2)";
                                            break;
                                        default:
                                            break;
                                    }
                                    switch (reference)
                                    {
                                        case "m":
                                            newReference = "(m/s^2)";
                                            for (int j = 0; j < frequencies.Count; ++j)
                                            {
                                                double pulse = 2.0 * Math.PI * frequencies[j];
                                                multiplier[j] = multiplier[j] * new Complex(0, pulse) * new Complex(0, pulse);
                                            }
                                            break;
                                        case "(m/s)":
                                            newReference = "(m/s)";
                                            break;
                                        case "(m/s^2)":
                                            newReference = "(m/s^2)";
                                            break;
                                        default:
                                            break;
                                    }
                                    for (int j = 0; j < frequencies.Count; ++j)
                                    {
                                        Complex comp = new Complex(cspect[i].Real[j], cspect[i].Imaginary[j]);
                                        comp = comp * multiplier[j];
                                        cspect[i].Real[j] = comp.Real;
                                        cspect[i].Imaginary[j] = comp.Imaginary;
                                    }
                                    cspect[i].Comment2 = "Cross-spectrum - [" + newResponse + "." + newReference + "]";
                                    break;
                            }
                        }
                    }

                    // Create FRF datas
                    frf = new FRFData[crossChannels.Count];

                    // One FRF per couple, always filled in this mode. The unit fields are reset
                    // once before the loop.
                    respName = "";
                    response = "";
                    refName = "";
                    reference = "";
                    for (int i = 0; i < crossChannels.Count; ++i)
                    {
                        respName = crossChannels[i].RespChannelName;
                        refName = crossChannels[i].RefChannelName;

                        // Same unit lookup as for cross-spectra: an input name wins over an output
                        // name, and an unmatched name keeps the previous value.
                        if (OutputChannels.Find(x => x.Name == respName) != null)
                        {
                            response = OutputChannels.Find(x => x.Name == respName).SensitivityUnit.Replace("/V", "");
                        }
                        if (InputChannels.Find(x => x.Name == respName) != null)
                        {
                            response = InputChannels.Find(x => x.Name == respName).SensitivityUnit.Replace("mV/", "");
                        }
                        if (OutputChannels.Find(x => x.Name == refName) != null)
                        {
                            reference = OutputChannels.Find(x => x.Name == refName).SensitivityUnit.Replace("/V", "");
                        }
                        if (InputChannels.Find(x => x.Name == refName) != null)
                        {
                            reference = InputChannels.Find(x => x.Name == refName).SensitivityUnit.Replace("mV/", "");
                        }

                        // Named "response - reference", matching the cross-spectrum and coherence
                        // entries of the same couple.
                        frf[i] = new FRFData(respName + " - " + refName, frequencies.Count);
                        frf[i].Comment1 = "Waveform Streaming Test";
                        response = response.Replace("²", "^2");
                        if (response.Contains("/") && !response.StartsWith("(") && !response.EndsWith(")")) response = "(" + response + ")";
                        reference = reference.Replace("²", "^2");
                        if (reference.Contains("/") && !reference.StartsWith("(") && !reference.EndsWith(")")) reference = "(" + reference + ")";
                        // The FRF unit is response/reference, for example [(m/s^2)/N] for an input
                        // in m/s^2 over an output whose unit is N/V.
                        frf[i].Comment2 = "FRF - [" + response + "/" + reference + "]";
                        frf[i].Frequencies = frequencies.ToArray();
                        frf[i].Real = waveformstreamingFFTProcessing.Frf.Column(i).Real().ToArray();
                        frf[i].Imaginary = waveformstreamingFFTProcessing.Frf.Column(i).Imaginary().ToArray();

                        // For an FRF the reference sits in the denominator, so converting the
                        // reference uses the inverse of the response factor: integrating the
                        // reference multiplies by jω instead of dividing.
                        Vector<Complex> multiplier = Vector<Complex>.Build.Dense(frequencies.Count, new Complex(1, 0));

                        // Save units
                        string newResponse = response, newReference = reference;

                        // Complete frequency wise, the frfs
                        // with integration or differentiation
                        switch (applicationSettings.IntegrateDifferentiate)
                        {
                            // Displacement: an acceleration response is divided by (jω)^2 and an
                            // acceleration reference multiplied by (jω)^2. Example: with both
                            // sides in m/s^2 the factors cancel to 1 and only the label changes,
                            // to [m/m].
                            case -2: // Displacement
                                switch (response)
                                {
                                    case "m":
                                        newResponse = "m";
                                        break;
                                    case "(m/s)":
                                        newResponse = "(m/s)";
                                        break;
                                    case "(m/s^2)":
                                        newResponse = "m";
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            // 1/(jw) = -j/w
                                            multiplier[j] = multiplier[j] / new Complex(0, pulse) / new Complex(0, pulse);
                                        }
                                        break;
                                    default:
                                        break;
                                }
                                switch (reference)
                                {
                                    case "m":
                                        newReference = "m";
                                        break;
                                    case "(m/s)":
                                        newReference = "(m/s)";
                                        break;
                                    case "(m/s^2)":
                                        newReference = "m";
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            multiplier[j] = multiplier[j] * new Complex(0, pulse) * new Complex(0, pulse);
                                        }
                                        break;
                                    default:
                                        break;
                                }
                                // Applies the combined per-frequency factor to each FRF bin in
                                // place.
                                for (int j = 0; j < frequencies.Count; ++j)
                                {
                                    Complex comp = new Complex(frf[i].Real[j], frf[i].Imaginary[j]);
                                    comp = comp * multiplier[j];
                                    frf[i].Real[j] = comp.Real;
                                    frf[i].Imaginary[j] = comp.Imaginary;
                                }
                                frf[i].Comment2 = "FRF - [" + newResponse + "/" + newReference + "]";
                                break;
                            // Velocity: a response is integrated once (divided by jω) and a
                            // reference multiplied by jω. Example: a velocity response over an
                            // acceleration reference has factor (1/jω)·jω = 1 and becomes
                            // [m/(m/s)].
                            case -1: // Velocity
                                switch (response)
                                {
                                    case "m":
                                        newResponse = "m";
                                        break;
                                    case "(m/s)":
                                        newResponse = "m";
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            // 1/(jw) = -j/w
                                            multiplier[j] = multiplier[j] / new Complex(0, pulse);
                                        }
                                        break;
                                    case "(m/s^2)":
                                        newResponse = "(m/s)";
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            // 1/(jw) = -j/w
                                            multiplier[j] = multiplier[j] / new Complex(0, pulse);
                                        }
                                        break;
                                    default:
                                        break;
                                }
                                switch (reference)
                                {
                                    case "m":
                                        newReference = "m";
                                        break;
                                    case "(m/s)":
                                        newReference = "m";
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            multiplier[j] = multiplier[j] * new Complex(0, pulse);
                                        }
                                        break;
                                    case "(m/s^2)":
                                        newReference = "(m/s)";
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            multiplier[j] = multiplier[j] * new Complex(0, pulse);
                                        }
                                        break;
                                    default:
                                        break;
                                }
                                for (int j = 0; j < frequencies.Count; ++j)
                                {
                                    Complex comp = new Complex(frf[i].Real[j], frf[i].Imaginary[j]);
                                    comp = comp * multiplier[j];
                                    frf[i].Real[j] = comp.Real;
                                    frf[i].Imaginary[j] = comp.Imaginary;
                                }
                                frf[i].Comment2 = "FRF - [" + newResponse + "/" + newReference + "]";
                                break;
                            // Acceleration: the raw FRF columns are copied again with the original
                            // label.
                            case 0: // Acceleration
                                frf[i].Real = waveformstreamingFFTProcessing.Frf.Column(i).Real().ToArray();
                                frf[i].Imaginary = waveformstreamingFFTProcessing.Frf.Column(i).Imaginary().ToArray();
                                break;
                            // Jerk: a displacement or velocity response is multiplied by jω, and
                            // the matching reference is divided by jω.
                            case 1: // Jerk
                                switch (response)
                                {
                                    case "m":
                                        newResponse = "(m/s)";
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            multiplier[j] = multiplier[j] * new Complex(0, pulse);
                                        }
                                        break;
                                    case "(m/s)":
                                        newResponse = "(m/s^2)";
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            multiplier[j] = multiplier[j] * new Complex(0, pulse);
                                        }
                                        break;
                                    case "(m/s^2)":
                                        newResponse = "(m/s^2)";
                                        break;
                                    default:
                                        break;
                                }
                                switch (reference)
                                {
                                    case "m":
                                        newReference = "(m/s)";
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            // 1/(jw) = -j/w
                                            multiplier[j] = multiplier[j] / new Complex(0, pulse);
                                        }
                                        break;
                                    case "(m/s)":
                                        newReference = "(m/s^2)";
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            // 1/(jw) = -j/w
                                            multiplier[j] = multiplier[j] / new Complex(0, pulse);
                                        }
                                        break;
                                    case "(m/s^2)":
                                        newReference = "(m/s^2)";
                                        break;
                                    default:
                                        break;
                                }
                                for (int j = 0; j < frequencies.Count; ++j)
                                {
                                    Complex comp = new Complex(frf[i].Real[j], frf[i].Imaginary[j]);
                                    comp = comp * multiplier[j];
                                    frf[i].Real[j] = comp.Real;
                                    frf[i].Imaginary[j] = comp.Imaginary;
                                }
                                frf[i].Comment2 = "FRF - [" + newResponse + "/" + newReference + "]";
                                break;
                            // Snap: a displacement response is multiplied by (jω)^2 and a
                            // displacement reference is divided by (jω)^2; other units pass
                            // through.
                            case 2: // Snap
                                switch (response)
                                {
                                    case "m":
                                        newResponse = "(m/s^2)";
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            multiplier[j] = multiplier[j] * new Complex(0, pulse) * new Complex(0, pulse);
                                        }
                                        break;
                                    case "(m/s)":
                                        newResponse = "(m/s)";
                                        break;
                                    case "(m/s^2)":
                                        newResponse = "(m/s^2)";
                                        break;
                                    default:
                                        break;
                                }
                                switch (reference)
                                {
                                    case "m":
                                        newReference = "(m/s^2)";
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double pulse = 2.0 * Math.PI * frequencies[j];
                                            // 1/(jw) = -j/w
                                            multiplier[j] = multiplier[j] / new Complex(0, pulse) / new Complex(0, pulse);
                                        }
                                        break;
                                    case "(m/s)":
                                        newReference = "(m/s)";
                                        break;
                                    case "(m/s^2)":
                                        newReference = "(m/s^2)";
                                        break;
                                    default:
                                        break;
                                }
                                for (int j = 0; j < frequencies.Count; ++j)
                                {
                                    Complex comp = new Complex(frf[i].Real[j], frf[i].Imaginary[j]);
                                    comp = comp * multiplier[j];
                                    frf[i].Real[j] = comp.Real;
                                    frf[i].Imaginary[j] = comp.Imaginary;
                                }
                                frf[i].Comment2 = "FRF - [" + newResponse + "/" + newReference + "]";
                                break;
                        }
                    }

                    // Create coherence datas
                    cd = new CoherenceData[crossChannels.Count];

                    // Coherence has one slot per couple, filled only when coherence is enabled. It
                    // is dimensionless, so no unit conversion applies.
                    if (waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence == true)
                    {
                        respName = "";
                        refName = "";
                        for (int i = 0; i < crossChannels.Count; ++i)
                        {
                            respName = crossChannels[i].RespChannelName;
                            refName = crossChannels[i].RefChannelName;

                            cd[i] = new CoherenceData(respName + " - " + refName, frequencies.Count);
                            cd[i].Comment1 = "Waveform Streaming Test";
                            cd[i].Comment2 = "Coherence - []";
                            cd[i].Frequencies = frequencies.ToArray();
                            // Column i of the processor's Coherence belongs to couple i, in the
                            // order the couples were passed.
                            cd[i].Value = waveformstreamingFFTProcessing.Coherence.Column(i).ToArray();
                        }
                    }

                    // end
                    mag = new double[frequencies.Count, spect.Length];
                    // Result matrices are frequency rows by result columns. complex and
                    // coherencemag keep their default values when their flags are off.
                    complex = new Complex[frequencies.Count, cspect.Length];
                    resultscomplex = new Complex[frequencies.Count, frf.Length];
                    coherencemag = new double[frequencies.Count, cd.Length];

                    for (int i = 0; i < spect.Length; ++i)
                    {
                        for (int j = 0; j < frequencies.Count; ++j)
                        {
                            mag[j, i] = spect[i].Amplitude[j];
                        }
                    }

                    if (waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum == true)
                    {
                        for (int i = 0; i < cspect.Length; ++i)
                        {
                            for (int j = 0; j < frequencies.Count; ++j)
                            {
                                complex[j, i] = new Complex(cspect[i].Real[j], cspect[i].Imaginary[j]);
                            }
                        }
                    }

                    for (int i = 0; i < frf.Length; ++i)
                    {
                        for (int j = 0; j < frequencies.Count; ++j)
                        {
                            resultscomplex[j, i] = new Complex(frf[i].Real[j], frf[i].Imaginary[j]);
                        }
                    }

                    if (waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence == true)
                    {
                        for (int i = 0; i < cd.Length; ++i)
                        {
                            for (int j = 0; j < frequencies.Count; ++j)
                            {
                                coherencemag[j, i] = cd[i].Value[j];
                            }
                        }
                    }

                    // Exactly one of these four branches runs. The two flags decide whether
                    // cross-spectra and coherence are passed alongside the autospectra and FRFs.
                    if ((waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum == false) && (waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence == false))
                    {
                        OnTestResultsAvailable(frequencies.ToArray(), mag, null, null, resultscomplex, null);
                    }

                    if ((waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum == true) && (waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence == false))
                    {
                        OnTestResultsAvailable(frequencies.ToArray(), mag, complex, null, resultscomplex, null);
                    }

                    if ((waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum == false) && (waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence == true))
                    {
                        OnTestResultsAvailable(frequencies.ToArray(), mag, null, null, resultscomplex, coherencemag);
                    }

                    if ((waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum == true) && (waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence == true))
                    {
                        OnTestResultsAvailable(frequencies.ToArray(), mag, complex, null, resultscomplex, coherencemag);
                    }

                    //*****************
                    // Save Data File
                    //*****************
                    folderName = applicationSettings.DataFolder;
                    if (!Directory.Exists(folderName)) Directory.CreateDirectory(folderName);
                    now = DateTime.Now;
                    switch (waveformStreamingTestSettings.ResultFileFormatType)
                    {
                        case ResultFileFormatTypes.XML:
                            // Name arrays for MixedData. The cross-spectrum and coherence names
                            // are filled only when those results exist.
                            string[] nameSp = new string[spect.Length];
                            for (int i = 0; i < spect.Length; ++i)
                            {
                                nameSp[i] = spect[i].Name;
                            }
                            string[] nameCSp = new string[cspect.Length];
                            if (waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum == true)
                            {
                                for (int i = 0; i < cspect.Length; ++i)
                                {
                                    nameCSp[i] = cspect[i].Name;
                                }
                            }
                            string[] nameFRF = new string[frf.Length];
                            for (int i = 0; i < frf.Length; ++i)
                            {
                                nameFRF[i] = frf[i].Name;
                            }
                            string[] nameCOH = new string[cd.Length];
                            if (waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence == true)
                            {
                                for (int i = 0; i < cd.Length; ++i)
                                {
                                    nameCOH[i] = cd[i].Name;
                                }
                            }

                            // MixedData is built for the same flag combination as the event above.
                            // Counts, names and per-item Size are passed for each kind, and 0/null
                            // for kinds left out.
                            MixedData md = null;
                            if ((waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum == false) && (waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence == false))
                            {

                                // spect[0] and frf[0] are read for their Size, so this needs at
                                // least one active channel and one couple; the optional kinds read
                                // cspect[0] or cd[0] the same way.
                                md = new MixedData(nameSp.Length, nameSp, spect[0].Size,
                                                       0, null, 0,
                                                       nameFRF.Length, nameFRF, frf[0].Size,
                                                       0, null, 0, 0, null, 0);
                                for (int i = 0; i < spect.Length; ++i)
                                {
                                    md.autoSpectrumDatas[i] = spect[i];
                                }
                                for (int i = 0; i < frf.Length; ++i)
                                {
                                    md.frfDatas[i] = frf[i];
                                }

                            }
                            if ((waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum == true) && (waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence == false))
                            {
                                md = new MixedData(nameSp.Length, nameSp, spect[0].Size,
                                                   nameCSp.Length, nameCSp, cspect[0].Size,
                                                   nameFRF.Length, nameFRF, frf[0].Size,
                                                   0, null, 0, 0, null, 0);
                                for (int i = 0; i < spect.Length; ++i)
                                {
                                    md.autoSpectrumDatas[i] = spect[i];
                                }
                                for (int i = 0; i < cspect.Length; ++i)
                                {
                                    md.crossSpectrumDatas[i] = cspect[i];
                                }
                                for (int i = 0; i < frf.Length; ++i)
                                {
                                    md.frfDatas[i] = frf[i];
                                }
                            }
                            if ((waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum == false) && (waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence == true))
                            {
                                md = new MixedData(nameSp.Length, nameSp, spect[0].Size,
                                                   0, null, 0,
                                                   nameFRF.Length, nameFRF, frf[0].Size,
                                                   nameCOH.Length, nameCOH, cd[0].Size, 0, null, 0);
                                for (int i = 0; i < spect.Length; ++i)
                                {
                                    md.autoSpectrumDatas[i] = spect[i];
                                }
                                for (int i = 0; i < frf.Length; ++i)
                                {
                                    md.frfDatas[i] = frf[i];
                                }
                                for (int i = 0; i < cd.Length; ++i)
                                {
                                    md.coherenceDatas[i] = cd[i];
                                }
                            }
                            if ((waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum == true) && (waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence == true))
                            {
                                md = new MixedData(nameSp.Length, nameSp, spect[0].Size,
                                                   nameCSp.Length, nameCSp, cspect[0].Size,
                                                   nameFRF.Length, nameFRF, frf[0].Size,
                                                   nameCOH.Length, nameCOH, cd[0].Size, 0, null, 0);
                                for (int i = 0; i < spect.Length; ++i)
                                {
                                    md.autoSpectrumDatas[i] = spect[i];
                                }
                                for (int i = 0; i < cspect.Length; ++i)
                                {
                                    md.crossSpectrumDatas[i] = cspect[i];
                                }
                                for (int i = 0; i < frf.Length; ++i)
                                {
                                    md.frfDatas[i] = frf[i];
                                }
                                for (int i = 0; i < cd.Length; ++i)
                                {
                                    md.coherenceDatas[i] = cd[i];
                                }
                            }

                            // One XML file holds autospectra, FRFs and whichever optional kinds
                            // were included.
                            XmlSerializer serializeData = new XmlSerializer(typeof(MixedData));
                            using (StreamWriter sw = new StreamWriter(folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Results.xml", false))
                            {
                                serializeData.Serialize(sw, md);
                            }
                            break;
                        // CSV writes up to four files sharing one timestamp: Spectra, optional
                        // Cross-spectra, FRFs and optional Coherences. Each uses the same
                        // header-rows layout.
                        case ResultFileFormatTypes.CSV:
                            response = "";
                            refName = "";
                            TextWriter resultsFileCSV = new StreamWriter(folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Spectra.csv");

                            refName = "Name";
                            for (int i = 0; i < spect.Length; ++i)
                            {
                                refName = refName + "," + spect[i].Name;
                            }
                            resultsFileCSV.WriteLine(refName);

                            refName = "Comment1";
                            for (int i = 0; i < spect.Length; ++i)
                            {
                                refName = refName + "," + spect[i].Comment1;
                            }
                            resultsFileCSV.WriteLine(refName);

                            refName = "Comment2";
                            for (int i = 0; i < spect.Length; ++i)
                            {
                                refName = refName + "," + spect[i].Comment2;
                            }
                            resultsFileCSV.WriteLine(refName);

                            resultsFileCSV.WriteLine();

                            refName = "Frequency [Hz]";
                            for (int i = 0; i < spect.Length; ++i)
                            {
                                response = spect[i].Comment2.Replace("Autospectrum - Power [", "").Replace("]", "");
                                refName = refName + ",Amplitude [" + response + "]";
                            }
                            resultsFileCSV.WriteLine(refName);

                            for (int i = 0; i < frequencies.Count; ++i)
                            {
                                refName = frequencies[i].ToString();
                                for (int j = 0; j < spect.Length; ++j)
                                {
                                    refName = refName + "," + spect[j].Amplitude[i].ToString();
                                }
                                resultsFileCSV.WriteLine(refName);
                            }

                            resultsFileCSV.Flush();
                            resultsFileCSV.Close();
                            resultsFileCSV = null;

                            if (waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum == true)
                            {
                                response = "";
                                refName = "";
                                // The cross-spectra file uses the four-column complex layout, with
                                // real, imaginary, amplitude and phase in degrees.
                                resultsFileCSV = new StreamWriter(folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Cross-spectra.csv");

                                refName = "Name";
                                for (int i = 0; i < cspect.Length; ++i)
                                {
                                    refName = refName + "," + cspect[i].Name + ",,,";
                                }
                                resultsFileCSV.WriteLine(refName);

                                refName = "Comment1";
                                for (int i = 0; i < cspect.Length; ++i)
                                {
                                    refName = refName + "," + cspect[i].Comment1 + ",,,";
                                }
                                resultsFileCSV.WriteLine(refName);

                                refName = "Comment2";
                                for (int i = 0; i < cspect.Length; ++i)
                                {
                                    refName = refName + "," + cspect[i].Comment2 + ",,,";
                                }
                                resultsFileCSV.WriteLine(refName);

                                resultsFileCSV.WriteLine();

                                refName = "Frequency [Hz]";
                                for (int i = 0; i < cspect.Length; ++i)
                                {
                                    // Example: "Cross-spectrum - [m.m]" gives m.m as the unit in
                                    // the headers.
                                    response = cspect[i].Comment2.Replace("Cross-spectrum - [", "").Replace("]", "");
                                    refName = refName + ",Real [" + response + "]";
                                    refName = refName + ",Imaginary [" + response + "]";
                                    refName = refName + ",Amplitude [" + response + "]";
                                    refName = refName + ",Phase [degrees]";
                                }
                                resultsFileCSV.WriteLine(refName);

                                for (int i = 0; i < frequencies.Count; ++i)
                                {
                                    refName = frequencies[i].ToString();
                                    for (int j = 0; j < cspect.Length; ++j)
                                    {
                                        refName = refName + "," + cspect[j].Real[i].ToString();
                                        refName = refName + "," + cspect[j].Imaginary[i].ToString();
                                        refName = refName + "," + cspect[j].GetAmplitude(i).ToString();
                                        refName = refName + "," + cspect[j].GetPhase(i, true).ToString();
                                    }
                                    resultsFileCSV.WriteLine(refName);
                                }

                                resultsFileCSV.Flush();
                                resultsFileCSV.Close();
                                resultsFileCSV = null;
                            }

                            response = "";
                            refName = "";
                            // The FRF file is always written in this mode, in the same four-column
                            // complex layout.
                            resultsFileCSV = new StreamWriter(folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - FRFs.csv");

                            refName = "Name";
                            for (int i = 0; i < frf.Length; ++i)
                            {
                                refName = refName + "," + frf[i].Name + ",,,";
                            }
                            resultsFileCSV.WriteLine(refName);

                            refName = "Comment1";
                            for (int i = 0; i < frf.Length; ++i)
                            {
                                refName = refName + "," + frf[i].Comment1 + ",,,";
                            }
                            resultsFileCSV.WriteLine(refName);

                            refName = "Comment2";
                            for (int i = 0; i < frf.Length; ++i)
                            {
                                refName = refName + "," + frf[i].Comment2 + ",,,";
                            }
                            resultsFileCSV.WriteLine(refName);

                            resultsFileCSV.WriteLine();

                            refName = "Frequency [Hz]";
                            for (int i = 0; i < frf.Length; ++i)
                            {
                                // Example: "FRF - [m/m]" gives m/m in the headers.
                                response = frf[i].Comment2.Replace("FRF - [", "").Replace("]", "");
                                refName = refName + ",Real [" + response + "]";
                                refName = refName + ",Imaginary [" + response + "]";
                                refName = refName + ",Amplitude [" + response + "]";
                                refName = refName + ",Phase [degrees]";
                            }
                            resultsFileCSV.WriteLine(refName);

                            for (int i = 0; i < frequencies.Count; ++i)
                            {
                                refName = frequencies[i].ToString();
                                for (int j = 0; j < frf.Length; ++j)
                                {
                                    refName = refName + "," + frf[j].Real[i].ToString();
                                    refName = refName + "," + frf[j].Imaginary[i].ToString();
                                    refName = refName + "," + frf[j].GetAmplitude(i).ToString();
                                    refName = refName + "," + frf[j].GetPhase(i, true).ToString();
                                }
                                resultsFileCSV.WriteLine(refName);
                            }

                            resultsFileCSV.Flush();
                            resultsFileCSV.Close();
                            resultsFileCSV = null;

                            if (waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence == true)
                            {
                                response = "";
                                // Coherences have one value column per couple.
                                resultsFileCSV = new StreamWriter(folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Coherences.csv");

                                refName = "Name";
                                for (int i = 0; i < cd.Length; ++i)
                                {
                                    refName = refName + "," + cd[i].Name;
                                }
                                resultsFileCSV.WriteLine(refName);

                                refName = "Comment1";
                                for (int i = 0; i < cd.Length; ++i)
                                {
                                    refName = refName + "," + cd[i].Comment1;
                                }
                                resultsFileCSV.WriteLine(refName);

                                refName = "Comment2";
                                for (int i = 0; i < cd.Length; ++i)
                                {
                                    refName = refName + "," + cd[i].Comment2;
                                }
                                resultsFileCSV.WriteLine(refName);

                                resultsFileCSV.WriteLine();

                                refName = "Frequency [Hz]";
                                for (int i = 0; i < cd.Length; ++i)
                                {
                                    // Coherence labels reduce to an empty unit, so the header
                                    // reads Value [].
                                    response = cd[i].Comment2.Replace("Coherence - [", "").Replace("]", "");
                                    refName = refName + ",Value [" + response + "]";
                                }
                                resultsFileCSV.WriteLine(refName);

                                for (int i = 0; i < frequencies.Count; ++i)
                                {
                                    refName = frequencies[i].ToString();
                                    for (int j = 0; j < cd.Length; ++j)
                                    {
                                        refName = refName + "," + cd[j].Value[i].ToString();
                                    }
                                    resultsFileCSV.WriteLine(refName);
                                }

                                resultsFileCSV.Flush();
                                resultsFileCSV.Close();
                                resultsFileCSV = null;
                            }
                            break;
                        case ResultFileFormatTypes.MATLAB:
                            // MATLAB writes one .mat file per result kind, each starting with its
                            // own frequency vector.
                            Export.MatlabBinaryArray(frequencies.ToArray(), "frequency", folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Spectra.mat", false);
                            for (int i = 0; i < spect.Length; ++i)
                            {
                                Export.MatlabBinaryArray(spect[i].Amplitude, "data_" + spect[i].Name.Replace(" ", "_"), folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Spectra.mat", true);
                            }
                            // Cross-spectra and coherences get their .mat files only when their
                            // flags are on; the FRF file is always written.
                            if (waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum == true)
                            {
                                Export.MatlabBinaryArray(frequencies.ToArray(), "frequency", folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Cross-spectra.mat", false);
                                for (int i = 0; i < cspect.Length; ++i)
                                {
                                    Vector<Complex> comp = Vector<Complex>.Build.Dense(frequencies.Count);
                                    for (int j = 0; j < frequencies.Count; ++j)
                                    {
                                        comp[j] = new Complex(cspect[i].Real[j], cspect[i].Imaginary[j]);
                                    }
                                    Export.MatlabBinaryArray(comp, "data_" + cspect[i].Name.Replace(" ", "_"), folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Cross-spectra.mat", true);
                                }
                            }
                            Export.MatlabBinaryArray(frequencies.ToArray(), "frequency", folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - FRFs.mat", false);
                            for (int i = 0; i < frf.Length; ++i)
                            {
                                Vector<Complex> comp = Vector<Complex>.Build.Dense(frequencies.Count);
                                for (int j = 0; j < frequencies.Count; ++j)
                                {
                                    comp[j] = new Complex(frf[i].Real[j], frf[i].Imaginary[j]);
                                }
                                Export.MatlabBinaryArray(comp, "data_" + frf[i].Name.Replace(" ", "_"), folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - FRFs.mat", true);
                            }
                            if (waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence == true)
                            {
                                Export.MatlabBinaryArray(frequencies.ToArray(), "frequency", folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Coherences.mat", false);
                                for (int i = 0; i < cd.Length; ++i)
                                {
                                    Export.MatlabBinaryArray(cd[i].Value, "data_" + cd[i].Name.Replace(" ", "_"), folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Coherences.mat", true);
                                }
                            }
                            break;
                    }
                    break;

                // CPB Synthesis: constant-percentage-band spectra are computed block by block by
                // CPBSynthesisProcessing, which gets the device rate and the whole-file averaging
                // time.
                case MeasurementModeTypes.CPBSynthesis:

                    OnFeedback("PROCESS", "Calculating Synthesized CPBs...");

                    waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
                    waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.AveragingTime = (double)sampleCount / (double)waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.SamplingFrequency;

                    serializeSettings = new XmlSerializer(typeof(WaveformStreamingTestSettings));
                    using (StreamWriter sw = new StreamWriter(userAppDataPath + @"\Waveform Streaming Test Settings.xml", false))
                    {
                        serializeSettings.Serialize(sw, waveformStreamingTestSettings);
                    }

                    // The processor is built for all active channels, and totalAverages is read
                    // back from its settings as in the FFT modes.
                    waveformstreamingCPBSynthesisProcessing = new CPBSynthesisProcessing(waveformStreamingTestSettings.AnalysisCPBSynthesisSettings, activeChannels.Count);
                    totalAverages = waveformstreamingCPBSynthesisProcessing.Settings.Averages;
                    waveformstreamingCPBSynthesisProcessing.ResultsUpdated += WaveformstreamingCPBSynthesisProcessing_ResultsUpdated;

                    input = new float[activeChannels.Count * waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.BlockSize];
                    inputBlock = Matrix<double>.Build.Dense(waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.BlockSize, activeChannels.Count);
                    for (int i = 1; i <= waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.Averages; ++i)
                    {
                        // Block positions follow the same overlap scheme and byte arithmetic as
                        // the FFT modes.
                        int offset = Overlaping.Calculate_Offset(i, waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.BlockSize, waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.Overlap);
                        waveFileReader.Position = 4 * activeChannels.Count * offset;
                        sampleProviderFinal.Read(input, 0, activeChannels.Count * waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.BlockSize);
                        for (int j = 0; j < activeChannels.Count * waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.BlockSize; ++j)
                        {
                            int m = j % activeChannels.Count;
                            int l = j / activeChannels.Count;
                            inputBlock[l, m] = input[j];
                        }
                        // OnlineProcessing handles one block, after which its raw, weighted, CPB
                        // and weighted CPB spectra are raised.
                        waveformstreamingCPBSynthesisProcessing.OnlineProcessing(inputBlock);
                        // The weighted CPB result can be null, hence ?.ToArray(), which passes
                        // null instead of throwing.
                        OnCPBSynthesisProcessingResultsUpdated(i, waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.Averages, offset / deviceCapabilities.SampleRate, 0, waveformstreamingCPBSynthesisProcessing.TimeAxis.ToArray(), waveformstreamingCPBSynthesisProcessing.CPBFrequencyAxis.ToArray(), waveformstreamingCPBSynthesisProcessing.TimeBlock.ToArray(), waveformstreamingCPBSynthesisProcessing.ResAutoSpectrum.ToArray(), waveformstreamingCPBSynthesisProcessing.ResWeightedAutoSpectrum.ToArray(), waveformstreamingCPBSynthesisProcessing.ResCPBAutoSpectrum.ToArray(), waveformstreamingCPBSynthesisProcessing.ResWeightedCPBAutoSpectrum?.ToArray());
                    }

                    waveformstreamingCPBSynthesisProcessing.ResultsUpdated -= WaveformstreamingCPBSynthesisProcessing_ResultsUpdated;
                    waveFileReader.Close();
                    waveFileReader.Dispose();
                    waveFileReader = null;

                    // Prepare frequency axis
                    frequencies = new List<double>();
                    // The frequency axis is the CPB band axis, not the FFT bin axis.
                    for (int i = 0; i < waveformstreamingCPBSynthesisProcessing.CPBFrequencyAxis.Count; ++i)
                    {
                        frequencies.Add(waveformstreamingCPBSynthesisProcessing.CPBFrequencyAxis[i]);
                    }

                    // Create auto-spectrum datas
                    weighting = "";
                    // weighting is only a label suffix; Linear still writes " - L".
                    switch (waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.AcousticWeightingType)
                    {
                        case AcousticWeightingTypes.Linear: weighting = " - L"; break;
                        case AcousticWeightingTypes.A: weighting = " - A weighted"; break;
                        case AcousticWeightingTypes.B: weighting = " - B weighted"; break;
                        case AcousticWeightingTypes.C: weighting = " - C weighted"; break;
                        case AcousticWeightingTypes.D: weighting = " - D weighted"; break;
                    }
                    spect2 = new AutoSpectrumData[activeChannels.Count];
                    n = 0;
                    for (int i = 0; i < OutputChannels.Count; ++i)
                    {
                        if (OutputChannels[i].IsActive == true && OutputChannels[i].SignalType == GeneratorSignalType.WaveformStreaming)
                        {
                            spect2[n] = new AutoSpectrumData(OutputChannels[i].Name, frequencies.ToArray());
                            spect2[n].Comment1 = "Waveform Streaming Test";
                            // Outputs are always labelled linear, with the unit copied raw: no ^2
                            // rewriting and no parentheses here.
                            spect2[n].Comment2 = "CPB Synthesis Spectrum - Power [" + OutputChannels[i].SensitivityUnit.Replace("/V", "") + "^2] - L";
                            ++n;
                        }
                    }
                    for (int i = 0; i < InputChannels.Count; ++i)
                    {
                        if (InputChannels[i].IsActive == true)
                        {
                            spect2[n] = new AutoSpectrumData(InputChannels[i].Name, frequencies.ToArray());
                            spect2[n].Comment1 = "Waveform Streaming Test";
                            // Only inputs whose unit is exactly Pa after removing mV/ carry the
                            // weighting suffix. Every other input is labelled linear.
                            if (InputChannels[i].SensitivityUnit.Replace("mV/", "") == "Pa")
                            {
                                spect2[n].Comment2 = "CPB Synthesis Spectrum - Power [" + InputChannels[i].SensitivityUnit.Replace("mV/", "") + "^2]" + weighting;
                            }
                            else
                            {
                                spect2[n].Comment2 = "CPB Synthesis Spectrum - Power [" + InputChannels[i].SensitivityUnit.Replace("mV/", "") + "^2] - L";
                            }
                            ++n;
                        }
                    }

                    // Complete autospectra
                    if (waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.AcousticWeightingType == AcousticWeightingTypes.Linear)
                    {
                        // With Linear weighting every channel takes the plain CPB spectrum.
                        for (int i = 0; i < activeChannels.Count; ++i)
                        {
                            spect2[i].Amplitude = waveformstreamingCPBSynthesisProcessing.ResCPBAutoSpectrum.Column(i).ToArray();
                        }
                    }
                    else
                    {
                        for (int i = 0; i < activeChannels.Count; ++i)
                        {
                            // Otherwise only channels whose label contains [Pa^2] take the
                            // weighted CPB spectrum; all others keep the plain one.
                            if (spect2[i].Comment2.Contains("[Pa^2]"))
                            {
                                spect2[i].Amplitude = waveformstreamingCPBSynthesisProcessing.ResWeightedCPBAutoSpectrum.Column(i).ToArray();
                            }
                            else
                            {
                                spect2[i].Amplitude = waveformstreamingCPBSynthesisProcessing.ResCPBAutoSpectrum.Column(i).ToArray();
                            }
                        }
                    }

                    // end
                    spectraData2 = new double[frequencies.Count, spect2.Length];
                    for (int i = 0; i < spect2.Length; ++i)
                    {
                        for (int j = 0; j < frequencies.Count; ++j)
                        {
                            spectraData2[j, i] = spect2[i].Amplitude[j];
                        }
                    }

                    // CPB band levels go in the second argument, like the Spectra mode.
                    OnTestResultsAvailable(frequencies.ToArray(), spectraData2, null, null, null, null);

                    //*****************
                    // Save Data File
                    //*****************
                    folderName = applicationSettings.DataFolder;
                    if (!Directory.Exists(folderName)) Directory.CreateDirectory(folderName);
                    now = DateTime.Now;
                    switch (waveformStreamingTestSettings.ResultFileFormatType)
                    {
                        case ResultFileFormatTypes.XML:
                            XmlSerializer serializeData = new XmlSerializer(typeof(AutoSpectrumData[]));
                            using (StreamWriter sw = new StreamWriter(folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Results.xml", false))
                            {
                                serializeData.Serialize(sw, spect2);
                            }
                            break;
                        case ResultFileFormatTypes.CSV:
                            response = "";
                            refName = "";
                            TextWriter resultsFileCSV = new StreamWriter(folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - CPB Synthesis Spectra.csv");

                            refName = "Name";
                            for (int i = 0; i < spect2.Length; ++i)
                            {
                                refName = refName + "," + spect2[i].Name;
                            }
                            resultsFileCSV.WriteLine(refName);

                            refName = "Comment1";
                            for (int i = 0; i < spect2.Length; ++i)
                            {
                                refName = refName + "," + spect2[i].Comment1;
                            }
                            resultsFileCSV.WriteLine(refName);

                            refName = "Comment2";
                            for (int i = 0; i < spect2.Length; ++i)
                            {
                                refName = refName + "," + spect2[i].Comment2;
                            }
                            resultsFileCSV.WriteLine(refName);

                            resultsFileCSV.WriteLine();

                            refName = "Frequency [Hz]";
                            for (int i = 0; i < spect2.Length; ++i)
                            {
                                // Removes the prefix and either "] - L" or "]" plus the weighting
                                // suffix. Example: "CPB Synthesis Spectrum - Power [Pa^2] - A
                                // weighted" gives Pa^2.
                                response = spect2[i].Comment2.Replace("CPB Synthesis Spectrum - Power [", "").Replace("] - L", "").Replace("]" + weighting, "");
                                refName = refName + ",Amplitude [" + response + "]";
                            }
                            resultsFileCSV.WriteLine(refName);

                            for (int i = 0; i < frequencies.Count; ++i)
                            {
                                refName = frequencies[i].ToString();
                                for (int j = 0; j < spect2.Length; ++j)
                                {
                                    refName = refName + "," + spect2[j].Amplitude[i].ToString();
                                }
                                resultsFileCSV.WriteLine(refName);
                            }

                            resultsFileCSV.Flush();
                            resultsFileCSV.Close();
                            resultsFileCSV = null;
                            break;
                        case ResultFileFormatTypes.MATLAB:
                            Export.MatlabBinaryArray(frequencies.ToArray(), "frequency", folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - CPB Synthesis Spectra.mat", false);
                            for (int i = 0; i < spect2.Length; ++i)
                            {
                                Export.MatlabBinaryArray(spect2[i].Amplitude, "data_" + spect2[i].Name.Replace(" ", "_"), folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - CPB Synthesis Spectra.mat", true);
                            }
                            break;
                    }
                    break;

                // Standardized CPB: the combined file is streamed in fixed 4096-frame blocks
                // through optional acoustic weighting into CPBProcessing.
                case MeasurementModeTypes.CPB:

                    OnFeedback("PROCESS", "Calculating Standardized CPBs...");

                    // The sampling frequency comes from AnalysisCPBSettings as already set, not
                    // from the device. Example: 480000 frames at 48000 Hz give 10 s.
                    waveformStreamingTestSettings.AnalysisCPBSettings.AveragingTime = (double)sampleCount / (double)waveformStreamingTestSettings.AnalysisCPBSettings.SamplingFrequency;

                    serializeSettings = new XmlSerializer(typeof(WaveformStreamingTestSettings));
                    using (StreamWriter sw = new StreamWriter(userAppDataPath + @"\Waveform Streaming Test Settings.xml", false))
                    {
                        serializeSettings.Serialize(sw, waveformStreamingTestSettings);
                    }

                    // The processor is created before the settling check, because the check reads
                    // its FiltersSettlingTime and FrequencyAxis.
                    waveformstreamingCPBProcessing = new CPBProcessing(waveformStreamingTestSettings.AnalysisCPBSettings, activeChannels.Count);

                    // When settling data is skipped, the test must last longer than the filters
                    // take to settle. If even the first filter needs more than the whole averaging
                    // time, the run is cancelled.
                    if (waveformStreamingTestSettings.AnalysisCPBSettings.SkipFiltersSettlingData == true)
                    {
                        if (waveformstreamingCPBProcessing.FiltersSettlingTime[0] > waveformStreamingTestSettings.AnalysisCPBSettings.AveragingTime)
                        {
                            int tempNumber = -1;
                            // Looks for the first filter whose settling time plus one 4096-frame
                            // block fits in the averaging time. Example at 48000 Hz: one block is
                            // 4096/48000 ≈ 0.085 s, so a 2 s test accepts a filter that settles in
                            // 1.9 s.
                            for (int i = 0; i < waveformstreamingCPBProcessing.FiltersSettlingTime.Length; ++i)
                            {
                                if (waveformstreamingCPBProcessing.FiltersSettlingTime[i] +
                                    4096.0 / waveformStreamingTestSettings.AnalysisCPBSettings.SamplingFrequency <= waveformStreamingTestSettings.AnalysisCPBSettings.AveragingTime)
                                {
                                    tempNumber = i;
                                    break;
                                }
                            }
                            // -1 means no filter can settle in time. Otherwise that filter's band
                            // frequency is suggested as the new low limit.
                            if (tempNumber == -1)
                            {
                                OnFeedback("ERROR", "The test duration is too short to settle the nth octave band filters.");
                                OnFeedback("ERROR", "You should increase the test duration or include the filters settling data in the calculation.");
                            }
                            else
                            {
                                OnFeedback("ERROR", "The test duration is too short to settle the first nth octave band filter.");
                                OnFeedback("ERROR", "You should increase the test duration, or increase the low frequency value to " +
                                    waveformstreamingCPBProcessing.FrequencyAxis[tempNumber].ToString() + " Hz or include the filters settling data in the calculation.");
                            }
                            // Both cases cancel: the processor is freed and the combined file
                            // released before returning, so no file handle stays open.
                            OnFeedback("ERROR", "Operation canceled.");
                            waveformstreamingCPBProcessing.Free();
                            waveFileReader.Close();
                            waveFileReader.Dispose();
                            waveFileReader = null;
                            return;
                        }
                    }

                    // Both handlers are attached only for the block loop and detached after it.
                    waveformstreamingCPBProcessing.ResultsUpdated += WaveformstreamingCPBProcessing_ResultsUpdated;
                    waveformstreamingCPBProcessing.WaitingSettling += WaveformstreamingCPBProcessing_WaitingSettling;

                    // Block size 512 * 8 = 4096 frames. rank2 full blocks are processed and the
                    // remainder is dropped. Example: 100000 frames give 24 blocks, leaving 1696
                    // frames unused.
                    n2 = 512 * 8;
                    rank2 = (int)(sampleCount / n2);
                    input = new float[activeChannels.Count * n2];
                    inputBlock = Matrix<double>.Build.Dense(n2, activeChannels.Count);
                    for (int i = 0; i < rank2; ++i)
                    {
                        // No repositioning: the reader was just opened at frame 0, and blocks are
                        // read back to back without overlap.
                        sampleProviderFinal.Read(input, 0, activeChannels.Count * n2);

                        // De-interleaves into columns, outputs first, as in every other mode.
                        for (int j = 0; j < activeChannels.Count * n2; ++j)
                        {
                            int m = j % activeChannels.Count;
                            int l = j / activeChannels.Count;
                            inputBlock[l, m] = input[j];
                        }

                        // Weighting works on a clone, so inputBlock stays the raw de-interleaved
                        // data for the next read.
                        Matrix<double> weightedBlock = inputBlock.Clone();
                        switch (waveformStreamingTestSettings.AnalysisCPBSettings.AcousticWeightingType)
                        {
                            case AcousticWeightingTypes.Linear:
                                break;
                            case AcousticWeightingTypes.A:
                                // Columns hold the outputs first, so input column j maps to
                                // active input j - activeOutputs.Count, whose key is its 1-based
                                // channel number.
                                for (int j = activeOutputs.Count; j < activeChannels.Count; ++j) // apply weighting only to inputs
                                {
                                    // Only inputs whose unit contains Pa are weighted. Outputs,
                                    // the first activeOutputs.Count columns, are never changed.
                                    if (InputChannels[activeInputs.ElementAt(j - activeOutputs.Count).Key - 1].SensitivityUnit.Contains("Pa"))
                                    {
                                        // The flag i == 0 is true only for the first block. The
                                        // weighting filters are disposed once, after the loop.
                                        Vector<double> temp = SignalProcessing.Library.AcousticWeigthing.AWeighting(weightedBlock.Column(j), i == 0, waveformStreamingTestSettings.AnalysisCPBSettings.SamplingFrequency);
                                        // The weighted column replaces the original one in the
                                        // cloned block only.
                                        weightedBlock.SetColumn(j, temp);
                                    }
                                }
                                break;
                            case AcousticWeightingTypes.B:
                                for (int j = activeOutputs.Count; j < activeChannels.Count; ++j) // apply weighting only to inputs
                                {
                                    if (InputChannels[activeInputs.ElementAt(j - activeOutputs.Count).Key - 1].SensitivityUnit.Contains("Pa"))
                                    {
                                        Vector<double> temp = SignalProcessing.Library.AcousticWeigthing.BWeighting(weightedBlock.Column(j), i == 0, waveformStreamingTestSettings.AnalysisCPBSettings.SamplingFrequency);
                                        weightedBlock.SetColumn(j, temp);
                                    }
                                }
                                break;
                            case AcousticWeightingTypes.C:
                                for (int j = activeOutputs.Count; j < activeChannels.Count; ++j) // apply weighting only to inputs
                                {
                                    if (InputChannels[activeInputs.ElementAt(j - activeOutputs.Count).Key - 1].SensitivityUnit.Contains("Pa"))
                                    {
                                        Vector<double> temp = SignalProcessing.Library.AcousticWeigthing.CWeighting(weightedBlock.Column(j), i == 0, waveformStreamingTestSettings.AnalysisCPBSettings.SamplingFrequency);
                                        weightedBlock.SetColumn(j, temp);
                                    }
                                }
                                break;
                            case AcousticWeightingTypes.D:
                                for (int j = activeOutputs.Count; j < activeChannels.Count; ++j) // apply weighting only to inputs
                                {
                                    if (InputChannels[activeInputs.ElementAt(j - activeOutputs.Count).Key - 1].SensitivityUnit.Contains("Pa"))
                                    {
                                        Vector<double> temp = SignalProcessing.Library.AcousticWeigthing.DWeighting(weightedBlock.Column(j), i == 0, waveformStreamingTestSettings.AnalysisCPBSettings.SamplingFrequency);
                                        weightedBlock.SetColumn(j, temp);
                                    }
                                }
                                break;
                        }

                        // Processing receives the weighted block. Progress is raised with the
                        // processor's current average number and CPB spectrum.
                        waveformstreamingCPBProcessing.Processing(weightedBlock);
                        OnCPBProcessingResultsUpdated(waveformstreamingCPBProcessing.CurrentAverageNumber, 0, 0, 0, waveformstreamingCPBProcessing.FrequencyAxis.ToArray(), waveformstreamingCPBProcessing.ResponseCPBSpectrum.ToArray());
                    }

                    waveformstreamingCPBProcessing.WaitingSettling -= WaveformstreamingCPBProcessing_WaitingSettling;
                    waveformstreamingCPBProcessing.ResultsUpdated -= WaveformstreamingCPBProcessing_ResultsUpdated;

                    // Releases the IIR filter of the weighting that was used, the same one applied
                    // in the loop.
                    switch (waveformStreamingTestSettings.AnalysisCPBSettings.AcousticWeightingType)
                    {
                        case AcousticWeightingTypes.Linear:
                            break;
                        case AcousticWeightingTypes.A:
                            SignalProcessing.Library.AcousticWeigthing.DisposeIIRAWeightingFilter();
                            break;
                        case AcousticWeightingTypes.B:
                            SignalProcessing.Library.AcousticWeigthing.DisposeIIRBWeightingFilter();
                            break;
                        case AcousticWeightingTypes.C:
                            SignalProcessing.Library.AcousticWeigthing.DisposeIIRCWeightingFilter();
                            break;
                        case AcousticWeightingTypes.D:
                            SignalProcessing.Library.AcousticWeigthing.DisposeIIRDWeightingFilter();
                            break;
                    }
                    // The processor is freed and the combined file released once all blocks are
                    // done.
                    waveformstreamingCPBProcessing.Free();
                    waveFileReader.Close();
                    waveFileReader.Dispose();
                    waveFileReader = null;

                    // Prepare frequency axis
                    frequencies = new List<double>();
                    // The frequency axis is copied from the processor's FrequencyAxis.
                    for (int i = 0; i < waveformstreamingCPBProcessing.FrequencyAxis.Count; ++i)
                    {
                        frequencies.Add(waveformstreamingCPBProcessing.FrequencyAxis[i]);
                    }

                    // Create auto-spectrum datas
                    weighting = "";
                    switch (waveformStreamingTestSettings.AnalysisCPBSettings.AcousticWeightingType)
                    {
                        case AcousticWeightingTypes.Linear: weighting = " - L"; break;
                        case AcousticWeightingTypes.A: weighting = " - A weighted"; break;
                        case AcousticWeightingTypes.B: weighting = " - B weighted"; break;
                        case AcousticWeightingTypes.C: weighting = " - C weighted"; break;
                        case AcousticWeightingTypes.D: weighting = " - D weighted"; break;
                    }
                    spect3 = new AutoSpectrumData[activeChannels.Count];
                    n = 0;
                    for (int i = 0; i < OutputChannels.Count; ++i)
                    {
                        // Outputs are labelled linear with their raw unit, as in synthesis mode.
                        if (OutputChannels[i].IsActive == true && OutputChannels[i].SignalType == GeneratorSignalType.WaveformStreaming)
                        {
                            spect3[n] = new AutoSpectrumData(OutputChannels[i].Name, frequencies.ToArray());
                            spect3[n].Comment1 = "Waveform Streaming Test";
                            spect3[n].Comment2 = "CPB Standardized Spectrum - Power [" + OutputChannels[i].SensitivityUnit.Replace("/V", "") + "^2] - L";
                            ++n;
                        }
                    }
                    for (int i = 0; i < InputChannels.Count; ++i)
                    {
                        if (InputChannels[i].IsActive == true)
                        {
                            spect3[n] = new AutoSpectrumData(InputChannels[i].Name, frequencies.ToArray());
                            spect3[n].Comment1 = "Waveform Streaming Test";
                            // As in synthesis mode, only Pa inputs carry the weighting suffix. The
                            // data itself was already weighted block by block before processing.
                            if (InputChannels[i].SensitivityUnit.Replace("mV/", "") == "Pa")
                            {
                                spect3[n].Comment2 = "CPB Standardized Spectrum - Power [" + InputChannels[i].SensitivityUnit.Replace("mV/", "") + "^2]" + weighting;
                            }
                            else
                            {
                                spect3[n].Comment2 = "CPB Standardized Spectrum - Power [" + InputChannels[i].SensitivityUnit.Replace("mV/", "") + "^2] - L";
                            }
                            ++n;
                        }
                    }

                    // Complete autospectra
                    for (int i = 0; i < activeChannels.Count; ++i)
                    {
                        // Every channel takes its column of ResponseCPBSpectrum, weighted or not
                        // as it was processed.
                        spect3[i].Amplitude = waveformstreamingCPBProcessing.ResponseCPBSpectrum.Column(i).ToArray();
                    }

                    // end
                    spectraData3 = new double[frequencies.Count, spect3.Length];
                    for (int i = 0; i < spect3.Length; ++i)
                    {
                        for (int j = 0; j < frequencies.Count; ++j)
                        {
                            spectraData3[j, i] = spect3[i].Amplitude[j];
                        }
                    }

                    // Standardized CPB levels go in the second argument, the same slot as
                    // autospectra.
                    OnTestResultsAvailable(frequencies.ToArray(), spectraData3, null, null, null, null);

                    //*****************
                    // Save Data File
                    //*****************
                    folderName = applicationSettings.DataFolder;
                    if (!Directory.Exists(folderName)) Directory.CreateDirectory(folderName);
                    now = DateTime.Now;
                    switch (waveformStreamingTestSettings.ResultFileFormatType)
                    {
                        case ResultFileFormatTypes.XML:
                            XmlSerializer serializeData = new XmlSerializer(typeof(AutoSpectrumData[]));
                            using (StreamWriter sw = new StreamWriter(folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Results.xml", false))
                            {
                                serializeData.Serialize(sw, spect3);
                            }
                            break;
                        case ResultFileFormatTypes.CSV:
                            response = "";
                            refName = "";
                            TextWriter resultsFileCSV = new StreamWriter(folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - CPB Standardized Spectra.csv");

                            refName = "Name";
                            for (int i = 0; i < spect3.Length; ++i)
                            {
                                refName = refName + "," + spect3[i].Name;
                            }
                            resultsFileCSV.WriteLine(refName);

                            refName = "Comment1";
                            for (int i = 0; i < spect3.Length; ++i)
                            {
                                refName = refName + "," + spect3[i].Comment1;
                            }
                            resultsFileCSV.WriteLine(refName);

                            refName = "Comment2";
                            for (int i = 0; i < spect3.Length; ++i)
                            {
                                refName = refName + "," + spect3[i].Comment2;
                            }
                            resultsFileCSV.WriteLine(refName);

                            resultsFileCSV.WriteLine();

                            refName = "Frequency [Hz]";
                            for (int i = 0; i < spect3.Length; ++i)
                            {
                                // Same unit extraction as in synthesis mode. Example: "CPB
                                // Standardized Spectrum - Power [m^2] - L" gives m^2.
                                response = spect3[i].Comment2.Replace("CPB Standardized Spectrum - Power [", "").Replace("] - L", "").Replace("]" + weighting, "");
                                refName = refName + ",Amplitude [" + response + "]";
                            }
                            resultsFileCSV.WriteLine(refName);

                            for (int i = 0; i < frequencies.Count; ++i)
                            {
                                refName = frequencies[i].ToString();
                                for (int j = 0; j < spect3.Length; ++j)
                                {
                                    refName = refName + "," + spect3[j].Amplitude[i].ToString();
                                }
                                resultsFileCSV.WriteLine(refName);
                            }

                            resultsFileCSV.Flush();
                            resultsFileCSV.Close();
                            resultsFileCSV = null;
                            break;
                        case ResultFileFormatTypes.MATLAB:
                            // The .mat file is created with the band frequency vector, then each
                            // channel is appended as data_ plus its name with underscores.
                            Export.MatlabBinaryArray(frequencies.ToArray(), "frequency", folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - CPB Standardized Spectra.mat", false);
                            for (int i = 0; i < spect3.Length; ++i)
                            {
                                Export.MatlabBinaryArray(spect3[i].Amplitude, "data_" + spect3[i].Name.Replace(" ", "_"), folderName + @"\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - CPB Standardized Spectra.mat", true);
                            }
                            break;
                    }
                    break;
            }
        }

        #endregion Methods

    }

    #endregion Engine
}
