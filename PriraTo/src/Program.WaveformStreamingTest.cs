/*
 * Runs one waveform-streaming measurement from start to finish. It first checks the prepared
 * generator signals. It then plays them through the ASIO device while recording the inputs for the
 * length of the shortest generator file plus a latency margin. Next it trims device latencies and
 * per-input latencies from the recordings and merges outputs and inputs into one interleaved file,
 * outputs first. The chosen mode (spectra, phase-assigned spectra, FRFs, synthesized or
 * standardized CPBs) reads that file block by block and saves XML, CSV or MATLAB results.
 * Recording writers open before playback and close after it, and each working WAV file is reopened
 * only after its writer has closed.
 */
using System;
using System.IO;
using System.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SignalProcessing;
using HDF.PInvoke;
using Hdf5DotNetTools;
using LibUsbDotNet.DeviceNotify;
using MathNet.Numerics.LinearAlgebra;
using System.Numerics;
using System.Xml.Serialization;
using SignalProcessing.Library;
using NAudio.Utils;

namespace PriraTo
{
    partial class Program
    {
        #region Continuous Recording Test
        /// <summary>
        /// Works almost entirely on static state of Program: OutputChannels, InputChannels,
        /// activeInputs, activeChannels, activeOutputs, crossChannels, deviceCapabilities and the
        /// playback providers must all be set up before the call. The method returns early after
        /// printing "Operation canceled." in three cases: an EQ file is missing, an active
        /// generator reports a failure, or the standardized CPB filters cannot settle within the
        /// test. Only the last of these happens after recording; on that path the recordings stay
        /// on disk and no result file is written.
        /// </summary>
        private static void WaveformStreamingTest(WaveformStreamingTestSettings waveformStreamingTestSettings)
        {
            // Only waveform-streaming outputs may play in this test, so every other output is
            // switched off before the generators are prepared. These IsActive changes are made on
            // the shared channel list and are still in effect after the method returns.
            foreach (var outputChannel in OutputChannels)
                if (outputChannel.SignalType != GeneratorSignalType.WaveformStreaming)
                    outputChannel.IsActive = false;
            // PrepareGenerators returns one GenResult per output channel, indexed like
            // OutputChannels. Later loops treat an empty result string as "no file for this
            // output". A non-empty result is used as a WAV path, except on failure, where it may
            // instead be a message that is printed. The argument decides whether equalization is
            // applied while the signals are prepared.
            GenResult[] generatorResults = PrepareGenerators(waveformStreamingTestSettings.ApplyEqualization);
            // Every active output is checked before the ASIO device or any recording writer is
            // created, so a bad signal cancels the test before the hardware is touched.
            for (int a = 0; a < OutputChannels.Count; ++a)
            {
                if (OutputChannels[a].IsActive)
                {
                    // A missing EQ file is tested first, so it is the reported reason even when
                    // the same channel also failed in some other way.
                    if (!generatorResults[a].eqfound)
                    {
                        // The channel is named by OutputChannels[a].Name here, while the messages
                        // below number it as a + 1, the 1-based output index.
                        Console.WriteLine("The EQ file for " + OutputChannels[a].Name + " doesn't exist.");
                        Console.WriteLine("Operation canceled.");
                        Console.WriteLine();
                        return;
                    }
                    if (!generatorResults[a].succeed)
                    {
                        // When a failed result still names a WAV file, a non-zero peak is taken as
                        // the cause and reported as over-range. A peak of exactly 0 sends the case
                        // to the generic branch, which prints the stored result text.
                        if (generatorResults[a].result.EndsWith(".wav"))
                        {
                            if (generatorResults[a].peak != 0f)
                            {
                                // The peak is scaled by VMax to give volts. Example: peak 1.25
                                // with VMax 10 prints "12.50 V. It exceeds 10 V."
                                Console.WriteLine("The output (Output Channel " + (a + 1).ToString() + ") signal maximum peak value is " + (generatorResults[a].peak * OutputChannels[a].VMax).ToString("0.00") + " V. It exceeds " + (OutputChannels[a].VMax).ToString() + " V.");
                                Console.WriteLine("You should reduce the gain of this output signal and/or check the equalization results.");
                                Console.WriteLine("Operation canceled.");
                                Console.WriteLine();
                                return;
                            }
                            else
                            {
                                // Generic failure path: the result string itself is printed as the
                                // error text and the test stops with nothing played or recorded.
                                Console.WriteLine("Error with Output Channel " + (a + 1).ToString() + ":");
                                Console.WriteLine(generatorResults[a].result);
                                Console.WriteLine("Operation canceled.");
                                Console.WriteLine();
                                return;
                            }
                        }
                        else
                        {
                            // For a result that is not a WAV path the threshold is explicit: only
                            // a peak above 1 counts as over-range. Any other failure, including a
                            // peak of exactly 1, prints the stored text.
                            if (generatorResults[a].peak > 1f)
                            {
                                Console.WriteLine("The output (Output Channel " + (a + 1).ToString() + ") signal maximum peak value is " + (generatorResults[a].peak * OutputChannels[a].VMax).ToString("0.00") + " V. It exceeds " + (OutputChannels[a].VMax).ToString() + " V.");
                                Console.WriteLine("You should reduce the level of this output signal and/or check the equalization results.");
                                Console.WriteLine("Operation canceled.");
                                Console.WriteLine();
                                return;
                            }
                            else
                            {
                                Console.WriteLine("Error with Output Channel " + (a + 1).ToString() + ":");
                                Console.WriteLine(generatorResults[a].result);
                                Console.WriteLine("Operation canceled.");
                                Console.WriteLine();
                                return;
                            }
                        }
                    }
                }
            }

            // The test length is taken from the shortest generator file, so no output runs out
            // before recording stops. If every result is empty, duration stays 0 and only the
            // latency margin below is added.
            double duration = 0;
            WaveFileReader afr;
            for (int a = 0; a < generatorResults.Length; ++a)
                if (generatorResults[a].result != "")
                {
                    // Each reader is opened only to read SampleCount, the frame count per channel,
                    // and is then closed. Example: 480000 frames at 48000 Hz give 10 s.
                    afr = new WaveFileReader(generatorResults[a].result);
                    // The first file found sets duration. Later files can only shorten it through
                    // Math.Min, so the starting value 0 never takes part in a minimum.
                    if (duration == 0)
                        duration = afr.SampleCount / deviceCapabilities.SampleRate;
                    else
                        duration = Math.Min(duration, afr.SampleCount / deviceCapabilities.SampleRate);
                    // Close, Dispose and the null assignment release the file before the next one
                    // is opened in the same variable.
                    afr.Close();
                    afr.Dispose();
                    afr = null;
                }
            // indexGen is the index of the first active waveform-streaming output. It is the
            // reference for inputs that have no cross-channel pair in the latency step. If no such
            // output exists, FindIndex returns -1.
            int indexGen = OutputChannels.FindIndex(a => a.IsActive && a.SignalType == GeneratorSignalType.WaveformStreaming);
            // Adds a margin on top of the signal length: four device buffers of time plus the
            // input and output latency times. The latency times are divided by 1000, so they are
            // treated as milliseconds. Example: BufferSize 512 at 48000 Hz gives 4*512/48000 =
            // 0.0427 s. With 5 ms input and 6 ms output latency the margin is 0.0537 s, so a 10 s
            // signal records for about 10.054 s.
            duration = duration + ((double)4 * deviceCapabilities.BufferSize / (double)deviceCapabilities.SampleRate) + ((double)deviceCapabilities.InputLatencyTime / (double)1000) + ((double)deviceCapabilities.OutputLatencyTime / (double)1000);

            // The processing thread is created, and its shared buffers are allocated, before Start
            // is called, so the buffers exist when processWaveformStreamingTestData begins.
            processDataThread = new Thread(processWaveformStreamingTestData);
            // timeSignalIn has one row per buffer frame and one column for every input channel,
            // active or not. timeSignalInFloat is sized for one interleaved buffer of active
            // inputs only. Example: BufferSize 512 with 4 active inputs gives 2048 floats.
            timeSignalIn = new double[deviceCapabilities.BufferSize, InputChannels.Count];
            timeSignalInFloat = new float[activeInputs.Count * deviceCapabilities.BufferSize];
            // circularBufferIn is created with 1000 as its size argument and starts empty for this
            // run.
            circularBufferIn = new CircularBuffer<float[]>(1000);
            // The running flag is raised before Start. It is lowered after the timed loop, and the
            // thread then gets one second before it is aborted.
            processDataThreadRunning = true;
            processDataThread.Start();

            // InputChannelOffset 0 starts recording at the device's first input, so recorded
            // channel i is device input i.
            asioOut = new AsioOut(SelectedDevice);
            asioOut.InputChannelOffset = 0;

            // The recording flag controls the working input file in the Working Data folder. The
            // latency-removal step and everything after it open that file by name whatever the
            // flag says, so the file must exist by then.
            if (recording)
            {
                // The IEEE float format stores 4 bytes per sample. That is why later Position
                // values multiply a frame count by 4 and by the channel count to get a byte
                // offset. Only active inputs are written, so a frame is activeInputs.Count samples
                // wide.
                WaveFormat recordingFormatIn = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);
                string inputsFileWriterPath = userAppDataPath + "\\Working Data\\Waveform Streaming Test - Inputs.wav";
                _writerIn = new WaveFileWriter(inputsFileWriterPath, recordingFormatIn);
            }

            // path holds the data folder and path2 the temporary WAV for the user's time
            // recording. Both stay empty when the settings' Recording flag is off.
            string path = "";
            string path2 = "";
            // Each format branch builds a final file name and then turns it into a "_temp.wav"
            // name. The capture is always a float WAV first; HDF5 and MATLAB files are produced
            // from it after latency removal.
            if (waveformStreamingTestSettings.Recording)
                switch (waveformStreamingTestSettings.TimeDataRecordingSettings.RecordingFileFormatType)
                {
                    case RecordingFileFormatTypes.WAV:
                        path = applicationSettings.DataFolder;
                        if (!Directory.Exists(path))
                            Directory.CreateDirectory(path);
                        // Auto-increment picks one past the largest numeric suffix already in use.
                        // Example: with run_0.wav and run_3.wav present, ifile ends at 4 and the
                        // new file is run_4.wav. A suffix that does not parse counts as 0, because
                        // TryParse sets outfile to 0, so such a file alone yields run_1.
                        if (waveformStreamingTestSettings.TimeDataRecordingSettings.AutoIncrementFilename)
                        {
                            int ifile = 0;
                            // The pattern only matches files in the folder itself, not in
                            // subfolders, and only names of the form Filename_*.wav.
                            string[] strFiles = Directory.EnumerateFiles(path, waveformStreamingTestSettings.TimeDataRecordingSettings.Filename + "_*.wav", SearchOption.TopDirectoryOnly).ToArray();
                            foreach (string strFile in strFiles)
                            {
                                // Splitting on every underscore and taking the last part still
                                // works for names that contain underscores: "my_run_12.wav" gives
                                // "12.wav", and removing the extension gives "12".
                                string[] temp = strFile.Split(new string[] { "_" }, System.StringSplitOptions.None);
                                string nfile = temp[temp.GetLength(0) - 1].Replace(".wav", "");
                                int.TryParse(nfile, out int outfile);
                                if (outfile >= ifile)
                                    ifile = outfile + 1;
                            }
                            path2 = path + "\\" + waveformStreamingTestSettings.TimeDataRecordingSettings.Filename + "_" + ifile.ToString() + ".wav";
                        }
                        else
                            path2 = path + "\\" + waveformStreamingTestSettings.TimeDataRecordingSettings.Filename + ".wav";
                        // Only the temp suffix is added here: run_4.wav becomes run_4_temp.wav.
                        // For WAV output the suffix is removed again once the capture has been
                        // trimmed.
                        path2 = path2.Replace(".wav", "_temp.wav");
                        break;
                    case RecordingFileFormatTypes.HDF5:
                        path = applicationSettings.DataFolder;
                        if (!Directory.Exists(path))
                            Directory.CreateDirectory(path);
                        if (waveformStreamingTestSettings.TimeDataRecordingSettings.AutoIncrementFilename)
                        {
                            int ifile = 0;
                            // Same numbering rule as for WAV, but over existing .h5 files, so HDF5
                            // results get their own sequence.
                            string[] strFiles = Directory.EnumerateFiles(path, waveformStreamingTestSettings.TimeDataRecordingSettings.Filename + "_*.h5", SearchOption.TopDirectoryOnly).ToArray();
                            foreach (string strFile in strFiles)
                            {
                                string[] temp = strFile.Split(new string[] { "_" }, System.StringSplitOptions.None);
                                string nfile = temp[temp.GetLength(0) - 1].Replace(".h5", "");
                                int.TryParse(nfile, out int outfile);
                                if (outfile >= ifile)
                                    ifile = outfile + 1;
                            }
                            path2 = path + "\\" + waveformStreamingTestSettings.TimeDataRecordingSettings.Filename + "_" + ifile.ToString() + ".h5";
                        }
                        else
                            path2 = path + "\\" + waveformStreamingTestSettings.TimeDataRecordingSettings.Filename + ".h5";
                        // The HDF5 name becomes a WAV temp name: run_2.h5 becomes run_2_temp.wav,
                        // and the .h5 file is written from that WAV later.
                        path2 = path2.Replace(".h5", "_temp.wav");
                        break;
                    case RecordingFileFormatTypes.MATLAB:
                        path = applicationSettings.DataFolder;
                        if (!Directory.Exists(path))
                            Directory.CreateDirectory(path);
                        if (waveformStreamingTestSettings.TimeDataRecordingSettings.AutoIncrementFilename)
                        {
                            int ifile = 0;
                            // Same numbering rule over existing .mat files.
                            string[] strFiles = Directory.EnumerateFiles(path, waveformStreamingTestSettings.TimeDataRecordingSettings.Filename + "_*.mat", SearchOption.TopDirectoryOnly).ToArray();
                            foreach (string strFile in strFiles)
                            {
                                string[] temp = strFile.Split(new string[] { "_" }, System.StringSplitOptions.None);
                                string nfile = temp[temp.GetLength(0) - 1].Replace(".mat", "");
                                int.TryParse(nfile, out int outfile);
                                if (outfile >= ifile)
                                    ifile = outfile + 1;
                            }
                            path2 = path + "\\" + waveformStreamingTestSettings.TimeDataRecordingSettings.Filename + "_" + ifile.ToString() + ".mat";
                        }
                        else
                            path2 = path + "\\" + waveformStreamingTestSettings.TimeDataRecordingSettings.Filename + ".mat";
                        // As for HDF5: run_1.mat becomes run_1_temp.wav, and the .mat file is
                        // exported from it after trimming.
                        path2 = path2.Replace(".mat", "_temp.wav");
                        break;
                    default:
                        break;
                }

            // This writer is separate from the working input writer. It uses the same format,
            // float samples of the active inputs at the device rate, and writes to path2. It is
            // closed after playback, before the file is reread.
            if (waveformStreamingTestSettings.Recording)
            {
                WaveFormat recordingFormatIn = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);
                recordingWriterIn = new WaveFileWriter(path2, recordingFormatIn);
            }

            // Playback draws from multiplexingWaveProvider while all InputChannels.Count device
            // inputs are recorded, not only the active ones.
            asioOut.InitRecordAndPlayback(multiplexingWaveProvider, InputChannels.Count, (int)deviceCapabilities.SampleRate);
            // interleavedSamplesIn holds one device buffer of every input channel. Example: 8
            // inputs and BufferSize 512 give 4096 floats.
            interleavedSamplesIn = new float[InputChannels.Count * deviceCapabilities.BufferSize];

            Stopwatch sw = new Stopwatch();

            // The handler is attached before Play, and the stopwatch starts right after Play, so
            // elapsed time follows playback.
            asioOut.AudioAvailable += AsioOut_AudioAvailable;
            asioOut.Play();
            sw.Start();
            // The wait loop never blocks: DoEvents keeps Windows Forms message processing going,
            // and the console line is rewritten in place through "\r". The loop spins until the
            // computed duration has passed.
            do
            {
                System.Windows.Forms.Application.DoEvents();
                Console.Write("\rTime elapsed: " + sw.Elapsed.TotalSeconds.ToString("0.00") + " s");
            }
            while (sw.Elapsed.TotalSeconds < duration);
            // Ends the progress line before the shutdown messages that follow.
            Console.WriteLine();
            // Shutdown order: the worker flag drops first, the thread gets one second, then it is
            // aborted. Only after that is the device stopped, unsubscribed and disposed, and only
            // then are the writers closed below.
            processDataThreadRunning = false;
            Thread.Sleep(1000);
            processDataThread.Abort();
            // Stop is called only when the device is not already stopped. The handler is removed
            // and the device disposed and nulled whenever asioOut exists.
            if (!(asioOut == null))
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

            // Closing the working writer completes the WAV file; the latency-removal step below
            // reopens it by name and relies on it being complete.
            if (recording)
            {
                _writerIn.Close();
                _writerIn.Dispose();
                _writerIn = null;
            }
            // The playback readers are released. waveFileReaderGen is closed directly. Each
            // waveProviderGen entry is cast to WaveFileReader inside try/catch, so an entry of
            // another type fails the cast and is skipped.
            waveFileReaderGen.Close();
            waveFileReaderGen.Dispose();
            waveFileReaderGen = null;
            for (int a = 0; a < waveProviderGen.Length; ++a)
                try
                {
                    WaveFileReader wfr = (WaveFileReader)(object)waveProviderGen[a];
                    wfr.Close();
                    wfr.Dispose();
                }
                catch
                { }
            // Clearing these references ends this run's hold on the playback chain, so a later run
            // has to build it again.
            waveProviderGen = null;
            multiplexingWaveProvider = null;

            // The time-recording writer is closed before its file is reopened for latency removal.
            if (waveformStreamingTestSettings.Recording)
            {
                recordingWriterIn.Close();
                recordingWriterIn.Dispose();
                recordingWriterIn = null;
            }

            #region removing input latency from inputs
            // Removes input latency from the user's recording. The reader starts InputLatency
            // frames in, and exactly SampleCount - InputLatency frames are copied, so the copy
            // ends where the capture ended.
            if (waveformStreamingTestSettings.Recording)
            {
                Console.WriteLine("Removing input latency (device characteristics) from inputs (time data recording)...");
                WaveFileReader wartemp1 = new WaveFileReader(path2);
                // The sample provider reads through the reader, so setting the reader's Position
                // after creating the provider still moves where the first Read starts.
                var sampleProvider = wartemp1.ToSampleProvider();
                // Example: 2 inputs and InputLatency 100 put Position at 4*2*100 = 800 bytes, the
                // start of frame 100.
                wartemp1.Position = (long)((double)4 * activeInputs.Count * deviceCapabilities.InputLatency);
                WaveFormat recordingFormatIn = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);
                WaveFileWriter writertemp1 = new WaveFileWriter(path2.Replace("_temp.wav", "_temp2.wav"), recordingFormatIn);
                // Example: 480000 recorded frames with InputLatency 100 leave 479900 frames to
                // copy.
                long nsamples = wartemp1.SampleCount - deviceCapabilities.InputLatency;
                float[] samples = new float[activeInputs.Count];
                // Each Read fetches one frame, one value per active input. The values are written
                // back in the same order, so the interleave does not change.
                for (int i = 0; i < nsamples; ++i)
                {
                    sampleProvider.Read(samples, 0, activeInputs.Count);
                    for (int j = 0; j < activeInputs.Count; ++j)
                        writertemp1.WriteSample(samples[j]);
                }
                writertemp1.Close();
                writertemp1.Dispose();
                writertemp1 = null;
                wartemp1.Close();
                wartemp1.Dispose();
                wartemp1 = null;
                // The trimmed copy replaces the temp file by delete, copy and delete. Afterwards
                // path2 again names the trimmed capture and the _temp2 file is gone.
                File.Delete(path2);
                File.Copy(path2.Replace("_temp.wav", "_temp2.wav"), path2, true);
                File.Delete(path2.Replace("_temp.wav", "_temp2.wav"));

                if (waveformStreamingTestSettings.TimeDataRecordingSettings.RecordingFileFormatType == RecordingFileFormatTypes.WAV)
                {
                    // For WAV output the trimmed temp becomes the final file: run_4_temp.wav is
                    // copied over run_4.wav, the temp is deleted, and path2 is pointed at the
                    // final name.
                    File.Copy(path2, path2.Replace("_temp.wav", ".wav"), true);
                    File.Delete(path2);
                    path2 = path2.Replace("_temp.wav", ".wav");
                }

                // For HDF5 the whole trimmed capture is loaded into a frames-by-active-inputs
                // matrix. Memory grows with duration and input count: 60 s at 48000 Hz with 8
                // inputs is 23,040,000 floats.
                if (waveformStreamingTestSettings.TimeDataRecordingSettings.RecordingFileFormatType == RecordingFileFormatTypes.HDF5)
                {
                    wartemp1 = new WaveFileReader(path2);
                    sampleProvider = wartemp1.ToSampleProvider();
                    nsamples = wartemp1.SampleCount;
                    // Matrix rows are frames and columns are active inputs. The columns are later
                    // written one dataset per input.
                    Matrix<float> inputsHDF5 = Matrix<float>.Build.Dense((int)nsamples, activeInputs.Count);
                    samples = new float[activeInputs.Count];
                    for (int i = 0; i < nsamples; ++i)
                    {
                        sampleProvider.Read(samples, 0, activeInputs.Count);
                        for (int j = 0; j < activeInputs.Count; ++j)
                            inputsHDF5[i, j] = samples[j];
                    }
                    // The HDF5 library is opened before these calls and closed after them.
                    // ACC_TRUNC overwrites any existing .h5 file with the same name. The
                    // "time_data" group carries the sampling rate as an attribute.
                    H5.open();
                    h5fileId = H5F.create(path2.Replace("_temp.wav", ".h5"), H5F.ACC_TRUNC);
                    h5datagroupId = H5G.create(h5fileId, "time_data");
                    Hdf5.WriteAttribute(h5datagroupId, "sampling_frequency", deviceCapabilities.SampleRate);
                    // create dataspace
                    rank = 1;
                    // A one-dimensional dataspace is created with its current and maximum length
                    // both set to the frame count. All datasets share it, and the chunk size
                    // equals the full length, so each dataset is a single chunk.
                    currentDims = new ulong[rank];
                    maxDims = new ulong[rank];
                    currentDims[0] = (ulong)inputsHDF5.RowCount;
                    maxDims[0] = currentDims[0];
                    h5spaceId = H5S.create_simple(rank, currentDims, maxDims);
                    // set chunck size
                    h5propId = H5P.create(H5P.DATASET_CREATE);
                    int status = H5P.set_chunk(h5propId, rank, currentDims);
                    // iidata counts active inputs only, so datasets are named input_1, input_2 and
                    // so on in active order, matching the matrix columns. Meanwhile i walks all
                    // InputChannels to fetch each active channel's name and calibration data.
                    int iidata = 0;
                    // create, fill and write dataset and add attributes
                    for (int i = 0; i < InputChannels.Count; ++i)
                        if (InputChannels[i].IsActive == true)
                        {
                            // Each dataset stores native floats, so it matches the float matrix
                            // column copied in below.
                            h5datasetId = H5D.create(h5datagroupId, "input_" + (iidata + 1).ToString(), H5T.NATIVE_FLOAT, h5spaceId, 0, h5propId);
                            // The column is copied into a new array and pinned so that H5D.write
                            // can take its address. The handle is freed straight after the write,
                            // and the dataset is closed before the next channel.
                            GCHandle pinnedArrayHDF5 = GCHandle.Alloc(inputsHDF5.Column(iidata).ToArray(), GCHandleType.Pinned);
                            status = H5D.write(h5datasetId, H5T.NATIVE_FLOAT, H5S.ALL, H5S.ALL, H5P.DEFAULT, pinnedArrayHDF5.AddrOfPinnedObject());
                            pinnedArrayHDF5.Free();
                            // Name, sensitivity, unit, calibration date and dB reference are
                            // written on the group, and each call passes the dataset name input_n.
                            Hdf5.WriteAttribute(h5datagroupId, "input_name", InputChannels[i].Name, "input_" + (iidata + 1).ToString());
                            Hdf5.WriteAttribute(h5datagroupId, "sensitivity", InputChannels[i].Sensitivity, "input_" + (iidata + 1).ToString());
                            Hdf5.WriteAttribute(h5datagroupId, "sensitivity_unit", InputChannels[i].SensitivityUnit, "input_" + (iidata + 1).ToString());
                            Hdf5.WriteAttribute(h5datagroupId, "calibration_date", InputChannels[i].CalibrationDate.ToString(), "input_" + (iidata + 1).ToString());
                            Hdf5.WriteAttribute(h5datagroupId, "dB_ref", InputChannels[i].dBRef, "input_" + (iidata + 1).ToString());
                            H5D.close(h5datasetId);
                            ++iidata;
                        }
                    // Group, file and library are closed in that order, releasing the HDF5 handles
                    // before the temp WAV is deleted and path2 is set to the .h5 name.
                    H5G.close(h5datagroupId);
                    H5F.close(h5fileId);
                    H5.close();

                    wartemp1.Close();
                    wartemp1.Dispose();
                    wartemp1 = null;
                    File.Delete(path2);
                    path2 = path2.Replace("_temp.wav", ".h5");
                }

                if (waveformStreamingTestSettings.TimeDataRecordingSettings.RecordingFileFormatType == RecordingFileFormatTypes.MATLAB)
                {
                    // The MATLAB path rereads the trimmed capture into a frames-by-active-inputs
                    // matrix, just as the HDF5 path does.
                    wartemp1 = new WaveFileReader(path2);
                    sampleProvider = wartemp1.ToSampleProvider();
                    nsamples = wartemp1.SampleCount;
                    Matrix<float> inputsMatlab = Matrix<float>.Build.Dense((int)nsamples, activeInputs.Count);
                    samples = new float[activeInputs.Count];
                    for (int i = 0; i < nsamples; ++i)
                    {
                        sampleProvider.Read(samples, 0, activeInputs.Count);
                        for (int j = 0; j < activeInputs.Count; ++j)
                            inputsMatlab[i, j] = samples[j];
                    }
                    FileInfo fileInfo = new FileInfo(path2);
                    // The matrix variable is named after the temp file without "_temp.wav":
                    // run_1_temp.wav is saved as variable "run_1" in run_1.mat.
                    Export.MatlabBinaryMatrix(inputsMatlab, fileInfo.Name.Replace("_temp.wav", ""), path2.Replace("_temp.wav", ".mat"), false);

                    wartemp1.Close();
                    wartemp1.Dispose();
                    wartemp1 = null;
                    File.Delete(path2);
                    // path2 ends up naming the .mat file, and the temp WAV is gone.
                    path2 = path2.Replace("_temp.wav", ".mat");
                }

            }
            #endregion removing input latency from inputs

            #region removing input (& output for Frequency Response calculations) latency from inputs
            // Trims the working input file by both device latencies, so that it lines up with the
            // generator files for the frequency-response calculations.
            Console.WriteLine("Removing input & output latencies (device characteristics) from inputs...");
            WaveFileReader wartemp = new WaveFileReader(userAppDataPath + "\\Working Data\\Waveform Streaming Test - Inputs.wav");
            var sampleProvider2 = wartemp.ToSampleProvider();
            long nsamples2 = wartemp.SampleCount;
            // Example: InputLatency 256 and OutputLatency 288 with 4 inputs skip 4*4*544 = 8704
            // bytes.
            wartemp.Position = (long)((double)4 * activeInputs.Count * (deviceCapabilities.InputLatency + deviceCapabilities.OutputLatency));
            WaveFormat recordingFormatInTemp = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);
            // The trimmed copy goes to a second working file, so the source stays readable until
            // the copy is complete.
            WaveFileWriter writertemp = new WaveFileWriter(userAppDataPath + "\\Working Data\\Waveform Streaming Test - Inputs - Latencies removed.wav", recordingFormatInTemp);
            float[] samples2 = new float[activeInputs.Count];
            // The loop bound counts frames, so exactly SampleCount minus both latencies frames are
            // copied, one frame per Read. In the example above that is SampleCount - 544.
            for (int i = 0; i < nsamples2 - (deviceCapabilities.InputLatency + deviceCapabilities.OutputLatency); ++i)
            {
                sampleProvider2.Read(samples2, 0, activeInputs.Count);
                for (int j = 0; j < activeInputs.Count; ++j)
                    writertemp.WriteSample(samples2[j]);
            }
            writertemp.Close();
            writertemp.Dispose();
            writertemp = null;
            wartemp.Close();
            wartemp.Dispose();
            wartemp = null;

            // The trimmed copy replaces the working file under its original name, so later steps
            // keep opening the same path.
            File.Delete(userAppDataPath + "\\Working Data\\Waveform Streaming Test - Inputs.wav");
            File.Move(userAppDataPath + "\\Working Data\\Waveform Streaming Test - Inputs - Latencies removed.wav", userAppDataPath + "\\Working Data\\Waveform Streaming Test - Inputs.wav");
            #endregion removing input (& output for Frequency Response calculations) latency from inputs

            #region removing latency between inputs and their associated reference channel
            // These locals are shared by both branches below. minLatencies holds one extra latency
            // in frames per active input, in activeInputs order. inputsal holds the trimmed input
            // columns.
            float[] data;
            int[] minLatencies = new int[activeInputs.Count];
            int iread;
            Matrix<double> inputMat;
            Vector<double>[] inputsal;
            WaveFileReader[] generatorFiles;
            ISampleProvider[] generatorSampleProviders;
            // With MeasureAndRemoveExtraLatency, each input's remaining delay against its
            // reference is measured here and stored on the input channel. Otherwise the Latency
            // values already on InputChannels, which a measuring run writes, are reused.
            if (waveformStreamingTestSettings.MeasureAndRemoveExtraLatency)
            {
                // Only the message changes with the mode; the measurement below uses the
                // cross-channel pairs whenever crossChannels is non-null.
                if (waveformStreamingTestSettings.MeasurementModeType == MeasurementModeTypes.FRF || waveformStreamingTestSettings.MeasurementModeType == MeasurementModeTypes.PhaseAssignedSpectra)
                {
                    Console.WriteLine("Calculating and removing latency between inputs and their associated reference channel");
                    Console.WriteLine("(or the first active output when no reference exists)...");
                }
                else
                {
                    Console.WriteLine("Calculating and removing latency between inputs and the first active output...");
                }

                #region read inputs
                // The latency pass opens the working file once and sets Position to 0 before each
                // input's read, so every input is compared from the start of the recording.
                wartemp = new WaveFileReader(userAppDataPath + "\\Working Data\\Waveform Streaming Test - Inputs.wav");
                sampleProvider2 = wartemp.ToSampleProvider();
                iread = 0;
                // iread counts input channels in activeChannels order and picks the matching
                // column of the interleaved recording, so that order must match activeInputs.
                // Channels that are not inputs leave iread unchanged.
                foreach (var activeChannel in activeChannels)
                {
                    // There are three cases. An input paired with an output reference uses that
                    // output's generator file. An input paired with another input uses the channel
                    // RecursiveSearch returns. An input with no pair uses the first streaming
                    // output at indexGen.
                    if (crossChannels != null && crossChannels.Find(a => a.RespId == activeChannel.Id) != null)
                    {
                        string response = crossChannels.Find(a => a.RespId == activeChannel.Id).RespChannelName;
                        string reference = crossChannels.Find(a => a.RespId == activeChannel.Id).RefChannelName;
                        ActiveChannel respChannel = activeChannels.Find(a => a.ChannelName == response);
                        ActiveChannel refChannel = activeChannels.Find(a => a.ChannelName == reference);
                        // Only an input response is measured. A pair whose response is an output
                        // matches neither branch and does not advance iread.
                        if (respChannel.ChannelType == "input" && refChannel.ChannelType == "output")
                        {
                            // ChannelNumber is 1-based, hence the -1 when indexing
                            // generatorResults, which is ordered like OutputChannels.
                            var fileReader2 = new WaveFileReader(generatorResults[refChannel.ChannelNumber - 1].result);
                            var sampleProvider3 = fileReader2.ToSampleProvider();
                            // The compared length is capped at `seconds` seconds of audio. A
                            // shorter common length of recording and generator is trimmed by one
                            // frame when odd, so the length is always even. Example: 48001 common
                            // frames at 48000 Hz with seconds = 2 give 48000 frames.
                            nsamples2 = Math.Min(wartemp.SampleCount, fileReader2.SampleCount);
                            if (nsamples2 / deviceCapabilities.SampleRate > seconds)
                            {
                                // samples2 holds the interleaved frames of all active inputs, and
                                // data holds the same number of frames from the mono generator
                                // file.
                                samples2 = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                data = new float[seconds * (int)deviceCapabilities.SampleRate];
                            }
                            else
                            {
                                if (nsamples2 % 2 != 0)
                                {
                                    samples2 = new float[activeInputs.Count * (nsamples2 - 1)];
                                    data = new float[nsamples2 - 1];
                                }
                                else
                                {
                                    samples2 = new float[activeInputs.Count * nsamples2];
                                    data = new float[nsamples2];
                                }
                            }
                            // Rewinding before every read makes each input's comparison start at
                            // frame 0, whatever the previous read consumed.
                            wartemp.Position = 0;
                            sampleProvider2.Read(samples2, 0, samples2.Length);
                            sampleProvider3.Read(data, 0, data.Length);
                            fileReader2.Close();
                            fileReader2.Dispose();
                            fileReader2 = null;
                            // Both vectors have data.Length elements, one per frame, so the input
                            // column and the reference are compared over the same span.
                            Vector<double> inputsample = Vector<double>.Build.Dense(data.Length);
                            Vector<double> refsample = Vector<double>.Build.Dense(data.Length);
                            // De-interleaving picks column iread: element i belongs to channel i %
                            // count at frame i / count. Example: with 3 inputs, element 7 is frame
                            // 2 of channel 1.
                            for (int i = 0; i < samples2.Length; ++i)
                            {
                                int ia = i % activeInputs.Count;
                                int il = i / activeInputs.Count;
                                if (ia == iread)
                                    inputsample[il] = samples2[i];
                            }
                            // The float generator samples are widened to double for the latency
                            // calculation.
                            for (int i = 0; i < data.Length; ++i)
                            {
                                refsample[i] = data[i];
                            }
                            // CalculateInputChannelLatency returns a frame count. It is stored in
                            // minLatencies for the trimming below and, through activeInputsString,
                            // on the input channel. GC.Collect then forces a collection after the
                            // large temporary arrays go out of use.
                            minLatencies[iread] = CalculateInputChannelLatency(inputsample, refsample);
                            GC.Collect();
                            Console.WriteLine("Latency for " + respChannel.ChannelName + " / " + refChannel.ChannelName + " (samples): " + minLatencies[iread].ToString());
                            // activeInputsString is a comma-separated list of 1-based input
                            // numbers in activeInputs order, and entry iread gives the
                            // InputChannels index. Example: "1, 3, 4" with iread 1 updates
                            // InputChannels[2].
                            int index = int.Parse(activeInputsString.Split(',')[iread].Trim());
                            InputChannels[index - 1].Latency = minLatencies[iread];
                            ++iread;
                        }
                        if (respChannel.ChannelType == "input" && refChannel.ChannelType == "input")
                        {
                            // For an input-versus-input pair, the reference is replaced by the
                            // channel RecursiveSearch returns, and that channel's name goes into
                            // the printed label.
                            refChannel = RecursiveSearch(activeChannels, crossChannels, reference);
                            reference = refChannel.ChannelName;
                            // The replacement's ChannelNumber indexes generatorResults exactly as
                            // an output reference's would, with the same 1-based offset.
                            var fileReader2 = new WaveFileReader(generatorResults[refChannel.ChannelNumber - 1].result);
                            var sampleProvider3 = fileReader2.ToSampleProvider();
                            nsamples2 = Math.Min(wartemp.SampleCount, fileReader2.SampleCount);
                            if (nsamples2 / deviceCapabilities.SampleRate > seconds)
                            {
                                samples2 = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                data = new float[seconds * (int)deviceCapabilities.SampleRate];
                            }
                            else
                            {
                                if (nsamples2 % 2 != 0)
                                {
                                    samples2 = new float[activeInputs.Count * (nsamples2 - 1)];
                                    data = new float[nsamples2 - 1];
                                }
                                else
                                {
                                    samples2 = new float[activeInputs.Count * nsamples2];
                                    data = new float[nsamples2];
                                }
                            }
                            wartemp.Position = 0;
                            sampleProvider2.Read(samples2, 0, samples2.Length);
                            sampleProvider3.Read(data, 0, data.Length);
                            fileReader2.Close();
                            fileReader2.Dispose();
                            fileReader2 = null;
                            Vector<double> inputsample = Vector<double>.Build.Dense(data.Length);
                            Vector<double> refsample = Vector<double>.Build.Dense(data.Length);
                            for (int i = 0; i < samples2.Length; ++i)
                            {
                                int ia = i % activeInputs.Count;
                                int il = i / activeInputs.Count;
                                if (ia == iread)
                                    inputsample[il] = samples2[i];
                            }
                            for (int i = 0; i < data.Length; ++i)
                            {
                                refsample[i] = data[i];
                            }
                            minLatencies[iread] = CalculateInputChannelLatency(inputsample, refsample);
                            GC.Collect();
                            Console.WriteLine("Latency for " + respChannel.ChannelName + " / " + reference + " (samples): " + minLatencies[iread].ToString());
                            // Same write-back as the output-reference case, so either kind of pair
                            // leaves the measured latency on the input channel.
                            int index = int.Parse(activeInputsString.Split(',')[iread].Trim());
                            InputChannels[index - 1].Latency = minLatencies[iread];
                            ++iread;
                        }
                    }
                    else
                    {
                        var channel1 = activeChannel;
                        if (channel1.ChannelType == "input")
                        {
                            // Unpaired inputs are measured against the generator at indexGen, the
                            // first active streaming output.
                            var fileReader2 = new WaveFileReader(generatorResults[indexGen].result);
                            var sampleProvider3 = fileReader2.ToSampleProvider();
                            nsamples2 = Math.Min(wartemp.SampleCount, fileReader2.SampleCount);
                            if (nsamples2 / deviceCapabilities.SampleRate > seconds)
                            {
                                samples2 = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                data = new float[seconds * (int)deviceCapabilities.SampleRate];
                            }
                            else
                            {
                                if (nsamples2 % 2 != 0)
                                {
                                    samples2 = new float[activeInputs.Count * (nsamples2 - 1)];
                                    data = new float[nsamples2 - 1];
                                }
                                else
                                {
                                    samples2 = new float[activeInputs.Count * nsamples2];
                                    data = new float[nsamples2];
                                }
                            }
                            wartemp.Position = 0;
                            sampleProvider2.Read(samples2, 0, samples2.Length);
                            sampleProvider3.Read(data, 0, data.Length);
                            fileReader2.Close();
                            fileReader2.Dispose();
                            fileReader2 = null;
                            Vector<double> inputsample = Vector<double>.Build.Dense(data.Length);
                            Vector<double> refsample = Vector<double>.Build.Dense(data.Length);
                            for (int i = 0; i < samples2.Length; ++i)
                            {
                                int ia = i % activeInputs.Count;
                                int il = i / activeInputs.Count;
                                if (ia == iread)
                                    inputsample[il] = samples2[i];
                            }
                            for (int i = 0; i < data.Length; ++i)
                            {
                                refsample[i] = data[i];
                            }
                            minLatencies[iread] = CalculateInputChannelLatency(inputsample, refsample);
                            GC.Collect();
                            // The label names the reference with activeOutputs.First().Value.
                            Console.WriteLine("Latency for " + channel1.ChannelName + " / " + activeOutputs.First().Value + " (samples): " + minLatencies[iread].ToString());
                            int index = int.Parse(activeInputsString.Split(',')[iread].Trim());
                            InputChannels[index - 1].Latency = minLatencies[iread];
                            ++iread;
                        }
                    }
                }
                // The reader is closed after the last input, so the working file is free for the
                // full read that follows.
                wartemp.Close();
                wartemp.Dispose();
                wartemp = null;
                Console.WriteLine();
                #endregion read inputs

                #region read global time signal
                // The whole working file is read at once: nt frames times the active input count
                // floats.
                wartemp = new WaveFileReader(userAppDataPath + "\\Working Data\\Waveform Streaming Test - Inputs.wav");
                sampleProvider2 = wartemp.ToSampleProvider();
                int nt = (int)wartemp.SampleCount;
                samples2 = new float[activeInputs.Count * nt];
                sampleProvider2.Read(samples2, 0, samples2.Length);
                wartemp.Close();
                wartemp.Dispose();
                wartemp = null;

                // inputMat holds frames as rows and active inputs as columns, de-interleaved by
                // the same modulo and division rule as above.
                inputMat = Matrix<double>.Build.Dense(nt, activeInputs.Count);
                for (int i = 0; i < samples2.Length; ++i)
                {
                    int ia = i % activeInputs.Count;
                    int il = i / activeInputs.Count;
                    inputMat[il, ia] = samples2[i];
                }

                // Each input column is shifted left by its own latency: its first minLatencies[i]
                // frames are dropped, so the columns end up with different lengths. Example: nt =
                // 10000 with latencies 12 and 30 gives lengths 9988 and 9970.
                inputsal = new Vector<double>[activeInputs.Count];
                for (int i = 0; i < activeInputs.Count; ++i)
                {
                    inputsal[i] = Vector<double>.Build.Dense(nt - minLatencies[i]);
                    inputMat.Column(i).CopySubVectorTo(inputsal[i], minLatencies[i], 0, nt - minLatencies[i]);
                }

                // The common length is the shortest trimmed input, and the loop below also lowers
                // it to the shortest generator file. In the example above it stays 9970 unless a
                // generator is shorter.
                nsamples2 = (long)inputsal[0].Count;
                for (int i = 1; i < activeInputs.Count; ++i)
                    nsamples2 = Math.Min(nsamples2, inputsal[i].Count);

                // Generator readers are indexed like OutputChannels and opened only where a result
                // exists. Their sample providers are read one sample at a time, in step with the
                // input frames.
                generatorFiles = new WaveFileReader[OutputChannels.Count];
                generatorSampleProviders = new ISampleProvider[OutputChannels.Count];
                Console.WriteLine("Concatenating inputs & outputs in the same file...");
                for (int i = 0; i < generatorResults.Length; ++i)
                    if (generatorResults[i].result != "")
                    {
                        generatorFiles[i] = new WaveFileReader(generatorResults[i].result);
                        generatorSampleProviders[i] = generatorFiles[i].ToSampleProvider();
                        nsamples2 = Math.Min(nsamples2, generatorFiles[i].SampleCount);
                        // Position is reset to 0 so each generator is read from its first frame.
                        // Slots with empty results stay null, and the loops below skip them.
                        generatorFiles[i].Position = 0;
                    }
                // The merged file has activeChannels.Count channels: the generator outputs first,
                // in OutputChannels order, then the active inputs. activeChannels must count
                // exactly the non-empty generators plus the active inputs for each frame to fill
                // one row.
                WaveFormat recordingFormatIn2 = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeChannels.Count);
                WaveFileWriter writertemp2 = new WaveFileWriter(userAppDataPath + "\\Working Data\\Waveform Streaming Test - Concatenation.wav", recordingFormatIn2);
                // data is reused as a one-element buffer, because each generator contributes one
                // sample per frame.
                data = new float[1];
                for (int i = 0; i < nsamples2; ++i)
                {
                    for (int j = 0; j < generatorResults.Length; ++j)
                        if (generatorResults[j].result != "")
                        {
                            generatorSampleProviders[j].Read(data, 0, 1);
                            // The generator sample is multiplied by VMax and by Sensitivity before
                            // it is written. Example: 0.5 with VMax 10 and Sensitivity 2 is
                            // written as 10.
                            writertemp2.WriteSample(data[0] * (float)(OutputChannels[j].VMax * OutputChannels[j].Sensitivity));
                        }
                    // Inputs follow the outputs in each frame, already trimmed by their own
                    // latency, so frame i of every input starts at a different raw frame.
                    for (int k = 0; k < activeInputs.Count; ++k)
                        writertemp2.WriteSample((float)inputsal[k][i]);
                }
                // Closing the writer completes the merged WAV before it is moved and reopened for
                // analysis.
                writertemp2.Close();
                writertemp2.Dispose();
                writertemp2 = null;
                for (int i = 0; i < generatorResults.Length; ++i)
                    if (generatorResults[i].result != "")
                    {
                        generatorFiles[i].Close();
                        generatorFiles[i].Dispose();
                        generatorFiles[i] = null;
                    }
                generatorFiles = null;
                // The working inputs file and any previous merged file are deleted, and the new
                // merged file takes the "Outputs and Inputs" name that the analysis step opens.
                File.Delete(userAppDataPath + "\\Working Data\\Waveform Streaming Test - Inputs.wav");
                File.Delete(userAppDataPath + "\\Working Data\\Waveform Streaming Test - Outputs and Inputs.wav");
                File.Move(userAppDataPath + "\\Working Data\\Waveform Streaming Test - Concatenation.wav", userAppDataPath + "\\Working Data\\Waveform Streaming Test - Outputs and Inputs.wav");
                #endregion read global time signal
            }
            #endregion removing latency between inputs and their associated reference channel

            #region reading inputs
            else
            {
                // Without measurement, each input's stored Latency is looked up through
                // activeInputsString, giving the same per-input trim as a measuring run. Example:
                // "2, 5" fills minLatencies2 from InputChannels[1] and InputChannels[4].
                Console.WriteLine("Reading and removing latency from inputs...");
                int latency;
                int[] minLatencies2 = new int[activeInputs.Count];
                for (int n = 0; n < activeInputs.Count; ++n)
                {
                    latency = int.Parse(activeInputsString.Split(',')[n].Trim());
                    minLatencies2[n] = InputChannels[latency - 1].Latency;
                }

                #region read inputs
                // From here this branch matches the measuring branch: full read, de-interleave,
                // per-column trim, shortest length across inputs and generators, then the merged
                // file with outputs first.
                wartemp = new WaveFileReader(userAppDataPath + "\\Working Data\\Waveform Streaming Test - Inputs.wav");
                sampleProvider2 = wartemp.ToSampleProvider();
                int nt = (int)wartemp.SampleCount;
                samples2 = new float[activeInputs.Count * nt];
                sampleProvider2.Read(samples2, 0, samples2.Length);
                wartemp.Close();
                wartemp.Dispose();
                wartemp = null;

                inputMat = Matrix<double>.Build.Dense(nt, activeInputs.Count);
                for (int i = 0; i < samples2.Length; ++i)
                {
                    int ia = i % activeInputs.Count;
                    int il = i / activeInputs.Count;
                    inputMat[il, ia] = samples2[i];
                }

                inputsal = new Vector<double>[activeInputs.Count];
                for (int i = 0; i < activeInputs.Count; ++i)
                {
                    inputsal[i] = Vector<double>.Build.Dense(nt - minLatencies2[i]);
                    // A stored latency larger than the recording would make the trimmed length
                    // negative, so stored values must be below nt.
                    inputMat.Column(i).CopySubVectorTo(inputsal[i], minLatencies2[i], 0, nt - minLatencies2[i]);
                }

                nsamples2 = (long)inputsal[0].Count;
                for (int i = 1; i < activeInputs.Count; ++i)
                    nsamples2 = Math.Min(nsamples2, inputsal[i].Count);

                generatorFiles = new WaveFileReader[OutputChannels.Count];
                generatorSampleProviders = new ISampleProvider[OutputChannels.Count];
                Console.WriteLine("Concatenating inputs & outputs in the same file...");
                for (int i = 0; i < generatorResults.Length; ++i)
                    if (generatorResults[i].result != "")
                    {
                        generatorFiles[i] = new WaveFileReader(generatorResults[i].result);
                        generatorSampleProviders[i] = generatorFiles[i].ToSampleProvider();
                        nsamples2 = Math.Min(nsamples2, generatorFiles[i].SampleCount);
                    }
                // Generator readers are rewound in a separate pass after their lengths have been
                // read; each one starts reading from its first frame.
                for (int i = 0; i < generatorResults.Length; ++i)
                    if (generatorResults[i].result != "")
                    {
                        generatorFiles[i].Position = 0;
                    }
                WaveFormat recordingFormatIn2 = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeChannels.Count);
                WaveFileWriter writertemp2 = new WaveFileWriter(userAppDataPath + "\\Working Data\\Waveform Streaming Test - Concatenation.wav", recordingFormatIn2);
                data = new float[1];
                for (int i = 0; i < nsamples2; ++i)
                {
                    for (int j = 0; j < generatorResults.Length; ++j)
                        if (generatorResults[j].result != "")
                        {
                            generatorSampleProviders[j].Read(data, 0, 1);
                            writertemp2.WriteSample(data[0] * (float)(OutputChannels[j].VMax * OutputChannels[j].Sensitivity));
                        }
                    for (int k = 0; k < activeInputs.Count; ++k)
                        writertemp2.WriteSample((float)inputsal[k][i]);
                }
                writertemp2.Close();
                writertemp2.Dispose();
                writertemp2 = null;
                for (int i = 0; i < generatorResults.Length; ++i)
                    if (generatorResults[i].result != "")
                    {
                        generatorFiles[i].Close();
                        generatorFiles[i].Dispose();
                        generatorFiles[i] = null;
                    }
                // The same file swap as in the measuring branch, so both branches leave the merged
                // file under the same name.
                File.Delete(userAppDataPath + "\\Working Data\\Waveform Streaming Test - Inputs.wav");
                File.Delete(userAppDataPath + "\\Working Data\\Waveform Streaming Test - Outputs and Inputs.wav");
                File.Move(userAppDataPath + "\\Working Data\\Waveform Streaming Test - Concatenation.wav", userAppDataPath + "\\Working Data\\Waveform Streaming Test - Outputs and Inputs.wav");
                #endregion read inputs
            }
            #endregion reading inputs

            #region calculating and saving results
            // The merged file is the only input to the analysis. nsamples2 is now its frame count
            // and sets AveragingTime, so the saved settings describe the whole recording.
            wartemp = new WaveFileReader(userAppDataPath + "\\Working Data\\Waveform Streaming Test - Outputs and Inputs.wav");
            sampleProvider2 = wartemp.ToSampleProvider();
            nsamples2 = wartemp.SampleCount;
            string respName = "";
            string respScaling = "";
            string refName = "";
            string refScaling = "";
            // Each mode changes part of its analysis settings, saves the settings to XML, runs
            // block processing over the merged file and writes results named with the current time
            // and the user's file name.
            switch (waveformStreamingTestSettings.MeasurementModeType)
            {
                case MeasurementModeTypes.Spectra:
                    #region calculating and saving Spectra
                    Console.WriteLine("Calculating Spectra...");
                    // The FFT rate is taken from the device rate, cast to int.
                    waveformStreamingTestSettings.AnalysisFFTSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
                    // AveragingTime is frames divided by rate: 480000 frames at 48000 Hz give 10
                    // s. The cross-spectrum, phase-assigned, FRF, coherence and principal-force
                    // options are all turned off for this mode.
                    waveformStreamingTestSettings.AnalysisFFTSettings.AveragingTime = (double)nsamples2 / waveformStreamingTestSettings.AnalysisFFTSettings.SamplingFrequency;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum = false;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcPhaseAssignedSpectrum = false;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcFRF = false;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence = false;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcPrincipalForce = false;
                    waveformStreamingTestSettings.AnalysisFFTSettings.ReferenceSignalsIndexes = null;
                    waveformStreamingTestSettings.AnalysisFFTSettings.RespRefCouples = null;

                    #region saving analysis settings
                    // The settings, including the values just set, overwrite the saved settings
                    // file on every run.
                    XmlSerializer xmlSer = new XmlSerializer(typeof(WaveformStreamingTestSettings));
                    using (StreamWriter myStreamWriter = new StreamWriter(userAppDataPath + "\\Waveform Streaming Test Settings.xml", false))
                    {
                        xmlSer.Serialize(myStreamWriter, waveformStreamingTestSettings);
                    }
                    #endregion saving analysis settings

                    #region processing
                    // The processor gets one block per average, starting where
                    // Overlaping.Calculate_Offset places block i, with i counting from 1. Each
                    // block is de-interleaved into a BlockSize-by-channels matrix.
                    waveformstreamingFFTProcessing = new MultiSIMOFFTProcessing(waveformStreamingTestSettings.AnalysisFFTSettings, activeChannels.Count);
                    waveformstreamingFFTProcessing.ResultsUpdated += WaveformstreamingFFTProcessing_ResultsUpdated;
                    inputMat = Matrix<double>.Build.Dense(waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize, activeChannels.Count);
                    for (int i = 1; i <= waveformStreamingTestSettings.AnalysisFFTSettings.Averages; ++i)
                    {
                        int offset = Overlaping.Calculate_Offset(i, waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize, waveformStreamingTestSettings.AnalysisFFTSettings.Overlap);
                        samples2 = new float[activeChannels.Count * waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize];
                        // The byte position is 4 bytes per float times the channel count times the
                        // frame offset. Example: 3 channels and offset 2048 give 24576.
                        wartemp.Position = 4 * activeChannels.Count * offset;
                        // Each Read asks for BlockSize full frames from that position, so every
                        // block covers BlockSize frames of every channel.
                        sampleProvider2.Read(samples2, 0, activeChannels.Count * waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize);
                        for (int j = 0; j < activeChannels.Count * waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize; ++j)
                        {
                            int ia = j % activeChannels.Count;
                            int il = j / activeChannels.Count;
                            inputMat[il, ia] = samples2[j];
                        }
                        // The same inputMat is refilled before each Processing call.
                        waveformstreamingFFTProcessing.Processing(inputMat);
                    }
                    // The handler is detached after the last block and the reader is closed.
                    // Results are then read from the processor's properties.
                    waveformstreamingFFTProcessing.ResultsUpdated -= WaveformstreamingFFTProcessing_ResultsUpdated;
                    wartemp.Close();
                    wartemp.Dispose();
                    wartemp = null;
                    // The frequency axis is copied into a list so that every result object and
                    // every CSV row uses the same values.
                    List<double> frequencies1 = new List<double>();
                    for (int i = 0; i < waveformstreamingFFTProcessing.FrequencyAxis.Count; ++i)
                        frequencies1.Add(waveformstreamingFFTProcessing.FrequencyAxis[i]);
                    // Spectra are built in the merged file's column order, streaming outputs first
                    // and then active inputs, so autoSpectrums[a] matches column a of
                    // AutoSpectrum.
                    AutoSpectrumData[] autoSpectrums = new AutoSpectrumData[activeChannels.Count];
                    iread = 0;
                    for (int i = 0; i < OutputChannels.Count; ++i)
                        if (OutputChannels[i].IsActive == true && OutputChannels[i].SignalType == GeneratorSignalType.WaveformStreaming)
                        {
                            autoSpectrums[iread] = new AutoSpectrumData(OutputChannels[i].Name, frequencies1.ToArray());
                            autoSpectrums[iread].Comment1 = "Waveform Streaming Test";
                            // The unit label comes from the sensitivity unit. For outputs "/V" is
                            // removed, "²" becomes "^2", and a unit containing "/" is put in
                            // parentheses. Example: "m/s²/V" becomes "(m/s^2)", giving
                            // "Autospectrum - Power [(m/s^2)^2]". The switch below matches these
                            // exact strings.
                            string autoScaling = OutputChannels[i].SensitivityUnit.Replace("/V", "");
                            autoScaling = autoScaling.Replace("²", "^2");
                            if (autoScaling.Contains("/") && !autoScaling.StartsWith("(") && !autoScaling.EndsWith(")"))
                                autoScaling = "(" + autoScaling + ")";
                            // The unit is squared in the label because the values are power.
                            autoSpectrums[iread].Comment2 = "Autospectrum - Power [" + autoScaling + "^2]";
                            ++iread;
                        }
                    for (int i = 0; i < InputChannels.Count; ++i)
                        if (InputChannels[i].IsActive == true)
                        {
                            autoSpectrums[iread] = new AutoSpectrumData(InputChannels[i].Name, frequencies1.ToArray());
                            autoSpectrums[iread].Comment1 = "Waveform Streaming Test";
                            // For inputs "mV/" is removed. "mV/Pa" gives "Pa" and the label
                            // "Autospectrum - Power [Pa^2]", which matches no case below, so its
                            // scaling is kept.
                            string autoScaling = InputChannels[i].SensitivityUnit.Replace("mV/", "");
                            autoScaling = autoScaling.Replace("²", "^2");
                            if (autoScaling.Contains("/") && !autoScaling.StartsWith("(") && !autoScaling.EndsWith(")"))
                                autoScaling = "(" + autoScaling + ")";
                            autoSpectrums[iread].Comment2 = "Autospectrum - Power [" + autoScaling + "^2]";
                            ++iread;
                        }
                    // IntegrateDifferentiate sets the conversion of motion units: negative values
                    // convert toward displacement, positive values toward acceleration. In a power
                    // spectrum one step scales by omega squared and two steps by omega to the
                    // fourth, and the label is changed to match.
                    for (int a = 0; a < activeChannels.Count; ++a)
                        switch (applicationSettings.IntegrateDifferentiate)
                        {
                            case -2:
                                switch (autoSpectrums[a].Comment2)
                                {
                                    case "Autospectrum - Power [m^2]":
                                        // With -2, only acceleration is converted, and straight to
                                        // displacement; displacement and velocity spectra are
                                        // copied as computed.
                                        autoSpectrums[a].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(a).ToArray(); // same scaling
                                        break;
                                    case "Autospectrum - Power [(m/s)^2]":
                                        autoSpectrums[a].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(a).ToArray(); // same scaling
                                        break;
                                    case "Autospectrum - Power [(m/s^2)^2]":
                                        // Acceleration power divided by omega^4 gives displacement
                                        // power. Example: at 10 Hz omega is 62.83 and omega^4 is
                                        // about 1.56e7. At 0 Hz omega is 0, so that bin becomes
                                        // infinite, or NaN where the power is also 0.
                                        for (int j = 0; j < frequencies1.Count; ++j)
                                        {
                                            double omega2 = 2 * Math.PI * frequencies1[j];
                                            autoSpectrums[a].Amplitude[j] = waveformstreamingFFTProcessing.AutoSpectrum.Column(a)[j] * (1 / Math.Pow(omega2, 4));
                                        }
                                        autoSpectrums[a].Comment2 = "Autospectrum - Power [m^2]";
                                        break;
                                    default:
                                        autoSpectrums[a].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(a).ToArray(); // same scaling
                                        break;
                                }
                                break;
                            case -1:
                                switch (autoSpectrums[a].Comment2)
                                {
                                    case "Autospectrum - Power [m^2]":
                                        autoSpectrums[a].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(a).ToArray(); // same scaling
                                        break;
                                    case "Autospectrum - Power [(m/s)^2]":
                                        // One integration divides power by omega^2: velocity
                                        // becomes displacement and acceleration becomes velocity,
                                        // each with a new label.
                                        for (int j = 0; j < frequencies1.Count; ++j)
                                        {
                                            double omega1 = 2 * Math.PI * frequencies1[j];
                                            autoSpectrums[a].Amplitude[j] = waveformstreamingFFTProcessing.AutoSpectrum.Column(a)[j] * (1 / Math.Pow(omega1, 2));
                                        }
                                        autoSpectrums[a].Comment2 = "Autospectrum - Power [m^2]";
                                        break;
                                    case "Autospectrum - Power [(m/s^2)^2]":
                                        for (int j = 0; j < frequencies1.Count; ++j)
                                        {
                                            double omega2 = 2 * Math.PI * frequencies1[j];
                                            autoSpectrums[a].Amplitude[j] = waveformstreamingFFTProcessing.AutoSpectrum.Column(a)[j] * (1 / Math.Pow(omega2, 2));
                                        }
                                        autoSpectrums[a].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                        break;
                                    default:
                                        autoSpectrums[a].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(a).ToArray(); // same scaling
                                        break;
                                }
                                break;
                            case 0:
                                // With 0 every column is copied unchanged, whatever its unit.
                                autoSpectrums[a].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(a).ToArray();
                                break;
                            case 1:
                                switch (autoSpectrums[a].Comment2)
                                {
                                    // One differentiation multiplies power by omega^2, which is
                                    // about 3948 at 10 Hz (omega 62.83). Acceleration is the
                                    // highest unit and is copied as computed.
                                    case "Autospectrum - Power [m^2]":
                                        for (int j = 0; j < frequencies1.Count; ++j)
                                        {
                                            double omega1 = 2 * Math.PI * frequencies1[j];
                                            autoSpectrums[a].Amplitude[j] = waveformstreamingFFTProcessing.AutoSpectrum.Column(a)[j] * Math.Pow(omega1, 2);
                                        }
                                        autoSpectrums[a].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                        break;
                                    case "Autospectrum - Power [(m/s)^2]":
                                        for (int j = 0; j < frequencies1.Count; ++j)
                                        {
                                            double omega1 = 2 * Math.PI * frequencies1[j];
                                            autoSpectrums[a].Amplitude[j] = waveformstreamingFFTProcessing.AutoSpectrum.Column(a)[j] * Math.Pow(omega1, 2);
                                        }
                                        autoSpectrums[a].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                        break;
                                    case "Autospectrum - Power [(m/s^2)^2]":
                                        autoSpectrums[a].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(a).ToArray(); // same scaling
                                        break;
                                    default:
                                        autoSpectrums[a].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(a).ToArray(); // same scaling
                                        break;
                                }
                                break;
                            case 2:
                                switch (autoSpectrums[a].Comment2)
                                {
                                    // Two differentiations multiply displacement power by omega^4
                                    // to reach acceleration; velocity and acceleration spectra are
                                    // copied as computed.
                                    case "Autospectrum - Power [m^2]":
                                        for (int j = 0; j < frequencies1.Count; ++j)
                                        {
                                            double omega1 = 2 * Math.PI * frequencies1[j];
                                            autoSpectrums[a].Amplitude[j] = waveformstreamingFFTProcessing.AutoSpectrum.Column(a)[j] * Math.Pow(omega1, 4);
                                        }
                                        autoSpectrums[a].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                        break;
                                    case "Autospectrum - Power [(m/s)^2]":
                                        autoSpectrums[a].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(a).ToArray(); // same scaling
                                        break;
                                    case "Autospectrum - Power [(m/s^2)^2]":
                                        autoSpectrums[a].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(a).ToArray(); // same scaling
                                        break;
                                    default:
                                        autoSpectrums[a].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(a).ToArray(); // same scaling
                                        break;
                                }
                                break;
                            default:
                                break;
                        }
                    #endregion processing

                    #region saving results
                    // Results go to the data folder, which is created if missing. now fixes one
                    // timestamp, formatted yyyy.MM.dd - HH.mm.ss, for the file name.
                    path = applicationSettings.DataFolder;
                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);
                    DateTime now = DateTime.Now;
                    switch (waveformStreamingTestSettings.ResultFileFormatType)
                    {
                        case ResultFileFormatTypes.XML:
                            xmlSer = new XmlSerializer(typeof(AutoSpectrumData[]));
                            // XML output serializes the whole spectrum array into one Results
                            // file.
                            using (StreamWriter myStreamWriter = new StreamWriter(path + "\\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Results.xml", false))
                            {
                                xmlSer.Serialize(myStreamWriter, autoSpectrums);
                            }
                            break;
                        case ResultFileFormatTypes.CSV:
                            string unit = "";
                            string row = "";
                            // The CSV has three header rows (Name, Comment1, Comment2), a blank
                            // line, a column header with units cut out of Comment2, and then one
                            // row per frequency with one amplitude column per spectrum. Values use
                            // ToString(), so the decimal separator follows the current culture.
                            var file = new System.IO.StreamWriter(path + "\\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Spectra.csv");
                            row = "Name";
                            for (int i = 0; i < autoSpectrums.Length; ++i)
                                row += "," + autoSpectrums[i].Name;
                            file.WriteLine(row);
                            row = "Comment1";
                            for (int i = 0; i < autoSpectrums.Length; ++i)
                                row += "," + autoSpectrums[i].Comment1;
                            file.WriteLine(row);
                            row = "Comment2";
                            for (int i = 0; i < autoSpectrums.Length; ++i)
                                row += "," + autoSpectrums[i].Comment2;
                            file.WriteLine(row);
                            file.WriteLine();
                            row = "Frequency [Hz]";
                            for (int i = 0; i < autoSpectrums.Length; ++i)
                            {
                                // Removing the prefix and the closing bracket turns "Autospectrum
                                // - Power [(m/s^2)^2]" into "(m/s^2)^2".
                                unit = autoSpectrums[i].Comment2.Replace("Autospectrum - Power [", "").Replace("]", "");
                                row += ",Amplitude [" + unit + "]";
                            }
                            file.WriteLine(row);
                            for (int j = 0; j < frequencies1.Count; ++j)
                            {
                                row = frequencies1[j].ToString();
                                for (int i = 0; i < autoSpectrums.Length; ++i)
                                    row += "," + autoSpectrums[i].Amplitude[j].ToString();
                                file.WriteLine(row);
                            }
                            file.Flush();
                            file.Close();
                            file = null;
                            break;
                        case ResultFileFormatTypes.MATLAB:
                            // The first call writes "frequency" with the append flag false. Each
                            // spectrum is then appended as "data_" plus its name with spaces
                            // turned into underscores, e.g. "data_Mic_1".
                            Export.MatlabBinaryArray(frequencies1.ToArray(), "frequency", path + "\\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Spectra.mat", false);
                            for (int i = 0; i < autoSpectrums.Length; ++i)
                                Export.MatlabBinaryArray(autoSpectrums[i].Amplitude, "data_" + autoSpectrums[i].Name.Replace(" ", "_"), path + "\\Waveform Streaming Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Spectra.mat", true);
                            break;
                        default:
                            break;
                    }
                    #endregion saving results
                    #endregion calculating and saving Spectra
                    break;
                case MeasurementModeTypes.PhaseAssignedSpectra:
                    #region calculating and saving Phase Assigned Spectra
                    Console.WriteLine("Calculating Phase Assigned Spectra...");
                    waveformStreamingTestSettings.AnalysisFFTSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
                    // The same AveragingTime rule as in Spectra mode: frames of the merged file
                    // divided by the device rate.
                    waveformStreamingTestSettings.AnalysisFFTSettings.AveragingTime = (double)nsamples2 / waveformStreamingTestSettings.AnalysisFFTSettings.SamplingFrequency;
                    // Both the cross-spectrum and the phase-assigned options are turned on; FRF,
                    // coherence and principal force are off.
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum = true;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcPhaseAssignedSpectrum = true;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcFRF = false;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence = false;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcPrincipalForce = false;
                    waveformStreamingTestSettings.AnalysisFFTSettings.ReferenceSignalsIndexes = null;
                    // Each cross-channel pair becomes a (respId, refId) tuple in crossChannels
                    // order, so crossChannels must not be null in this mode.
                    waveformStreamingTestSettings.AnalysisFFTSettings.RespRefCouples = new (int respId, int refId)[crossChannels.Count];
                    for (int i = 0; i < crossChannels.Count; ++i)
                        waveformStreamingTestSettings.AnalysisFFTSettings.RespRefCouples[i] = (respId: crossChannels[i].RespId, refId: crossChannels[i].RefId);

                    #region saving analysis settings
                    // The saved settings include the response/reference couples built just above.
                    xmlSer = new XmlSerializer(typeof(WaveformStreamingTestSettings));
                    using (StreamWriter myStreamWriter = new StreamWriter(userAppDataPath + "\\Waveform Streaming Test Settings.xml", false))
                    {
                        xmlSer.Serialize(myStreamWriter, waveformStreamingTestSettings);
                    }
                    #endregion saving analysis settings

                    #region processing
                    // Processing is set up exactly as in Spectra mode; only the settings flags
                    // differ.
                    waveformstreamingFFTProcessing = new MultiSIMOFFTProcessing(waveformStreamingTestSettings.AnalysisFFTSettings, activeChannels.Count);
                    waveformstreamingFFTProcessing.ResultsUpdated += WaveformstreamingFFTProcessing_ResultsUpdated;
                    inputMat = Matrix<double>.Build.Dense(waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize, activeChannels.Count);
                    for (int i = 1; i <= waveformStreamingTestSettings.AnalysisFFTSettings.Averages; i++)
                    {
                        int offset = Overlaping.Calculate_Offset(i, waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize, waveformStreamingTestSettings.AnalysisFFTSettings.Overlap);
                        samples2 = new float[activeChannels.Count * waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize];
                        wartemp.Position = 4 * activeChannels.Count * offset;
                        sampleProvider2.Read(samples2, 0, activeChannels.Count * waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize);
                        for (int j = 0; j < activeChannels.Count * waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize; ++j)
                        {
                            int ia = j % activeChannels.Count;
                            int il = j / activeChannels.Count;
                            inputMat[il, ia] = samples2[j];
                        }
                        // Each block goes through the same de-interleave and Processing call as in
                        // the other FFT modes.
                        waveformstreamingFFTProcessing.Processing(inputMat);
                    }
                    waveformstreamingFFTProcessing.ResultsUpdated -= WaveformstreamingFFTProcessing_ResultsUpdated;
                    wartemp.Close();
                    wartemp.Dispose();
                    wartemp = null;
                    // A fresh frequency list is taken from this processor's axis, because the list
                    // from the Spectra case is not used here.
                    List<double> frequencies = new List<double>();
                    for (int i = 0; i < waveformstreamingFFTProcessing.FrequencyAxis.Count; ++i)
                        frequencies.Add(waveformstreamingFFTProcessing.FrequencyAxis[i]);
                    // One result per active channel, in merged-column order, so column i of
                    // ResponsePhaseAssignedSpectrum belongs to activeChannels[i].
                    PhaseAssignedSpectrumData[] phaseAssignedSpectrumDatas = new PhaseAssignedSpectrumData[activeChannels.Count];
                    respName = "";
                    respScaling = "";
                    refName = "";
                    refScaling = "";
                    for (int i = 0; i < activeChannels.Count; i++)
                    {
                        // Each channel's reference is looked up by response name. A channel
                        // without a pair is named on its own; a paired one is named "response -
                        // reference".
                        respName = activeChannels[i].ChannelName;
                        if (crossChannels.Find(c => c.RespChannelName == respName) != null)
                            refName = crossChannels.Find(c => c.RespChannelName == respName).RefChannelName;
                        else
                            refName = "";
                        // The input lookup runs after the output lookup, so a name found in both
                        // lists takes the input unit.
                        if (OutputChannels.Find(c => c.Name == respName) != null)
                            respScaling = OutputChannels.Find(c => c.Name == respName).SensitivityUnit.Replace("/V", "");
                        if (InputChannels.Find(c => c.Name == respName) != null)
                            respScaling = InputChannels.Find(c => c.Name == respName).SensitivityUnit.Replace("mV/", "");
                        if (OutputChannels.Find(c => c.Name == refName) != null)
                            refScaling = OutputChannels.Find(c => c.Name == refName).SensitivityUnit.Replace("/V", "");
                        if (refName == "")
                            phaseAssignedSpectrumDatas[i] = new PhaseAssignedSpectrumData(respName, frequencies.Count);
                        else
                            phaseAssignedSpectrumDatas[i] = new PhaseAssignedSpectrumData(respName + " - " + refName, frequencies.Count);
                        // respScaling is formatted the same way as the auto-spectrum units, e.g.
                        // "m/s²" becomes "(m/s^2)", so the switch below can match the label.
                        respScaling = respScaling.Replace("²", "^2");
                        if (respScaling.Contains("/") && !respScaling.StartsWith("(") && !respScaling.EndsWith(")"))
                            respScaling = "(" + respScaling + ")";
                        phaseAssignedSpectrumDatas[i].Comment1 = "Waveform Streaming Test";
                        phaseAssignedSpectrumDatas[i].Comment2 = "Phase Assigned Spectrum - Power [" + respScaling + "^2]";
                        phaseAssignedSpectrumDatas[i].Frequencies = frequencies.ToArray();
                        // Conversions act on complex values: each integration divides by j*omega
                        // and each differentiation multiplies by j*omega, and the label changes
                        // with them.
                        switch (applicationSettings.IntegrateDifferentiate)
                        {
                            case -2:
                                switch (phaseAssignedSpectrumDatas[i].Comment2)
                                {
                                    case "Phase Assigned Spectrum - Power [m^2]":
                                        // The default and same-unit cases copy the processor's
                                        // real and imaginary parts unchanged.
                                        phaseAssignedSpectrumDatas[i].Real = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real().ToArray(); // same scaling
                                        phaseAssignedSpectrumDatas[i].Imaginary = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary().ToArray(); // same scaling
                                        break;
                                    case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                        phaseAssignedSpectrumDatas[i].Real = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real().ToArray(); // same scaling
                                        phaseAssignedSpectrumDatas[i].Imaginary = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary().ToArray(); // same scaling
                                        break;
                                    // Dividing four times by j*omega equals dividing by omega^4,
                                    // since (j*omega)^4 = omega^4. Example: at 1 Hz omega is 6.283
                                    // and omega^4 is about 1559.
                                    case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                        for (int j = 0; j < frequencies.Count; j++)
                                        {
                                            double omega2 = 2 * Math.PI * frequencies[j];
                                            // Real and Imaginary are filled element by element
                                            // from the processor's column before conversion, and
                                            // each converted value is written back into the same
                                            // slot.
                                            phaseAssignedSpectrumDatas[i].Real[j] = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real()[j];
                                            phaseAssignedSpectrumDatas[i].Imaginary[j] = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary()[j];
                                            Complex PAS = new Complex(phaseAssignedSpectrumDatas[i].Real[j], phaseAssignedSpectrumDatas[i].Imaginary[j]);
                                            PAS /= new Complex(0, omega2);
                                            PAS /= new Complex(0, omega2);
                                            PAS /= new Complex(0, omega2);
                                            PAS /= new Complex(0, omega2);
                                            phaseAssignedSpectrumDatas[i].Real[j] = PAS.Real;
                                            phaseAssignedSpectrumDatas[i].Imaginary[j] = PAS.Imaginary;
                                        }
                                        phaseAssignedSpectrumDatas[i].Comment2 = "Phase Assigned Spectrum - Power [m^2]";
                                        break;
                                    default:
                                        phaseAssignedSpectrumDatas[i].Real = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real().ToArray(); // same scaling
                                        phaseAssignedSpectrumDatas[i].Imaginary = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary().ToArray(); // same scaling
                                        break;
                                }
                                break;
                            case -1:
                                switch (phaseAssignedSpectrumDatas[i].Comment2)
                                {
                                    case "Phase Assigned Spectrum - Power [m^2]":
                                        phaseAssignedSpectrumDatas[i].Real = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real().ToArray(); // same scaling
                                        phaseAssignedSpectrumDatas[i].Imaginary = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary().ToArray(); // same scaling
                                        break;
                                    // Dividing twice by j*omega divides by (j*omega)^2 = -omega^2,
                                    // so values are scaled by 1/omega^2 and change sign. Example:
                                    // at 1 Hz the divisor is -39.48.
                                    case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                        for (int j = 0; j < frequencies.Count; j++)
                                        {
                                            double omega1 = 2 * Math.PI * frequencies[j];
                                            phaseAssignedSpectrumDatas[i].Real[j] = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real()[j];
                                            phaseAssignedSpectrumDatas[i].Imaginary[j] = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary()[j];
                                            Complex PAS = new Complex(phaseAssignedSpectrumDatas[i].Real[j], phaseAssignedSpectrumDatas[i].Imaginary[j]);
                                            PAS /= new Complex(0, omega1);
                                            PAS /= new Complex(0, omega1);
                                            phaseAssignedSpectrumDatas[i].Real[j] = PAS.Real;
                                            phaseAssignedSpectrumDatas[i].Imaginary[j] = PAS.Imaginary;
                                        }
                                        phaseAssignedSpectrumDatas[i].Comment2 = "Phase Assigned Spectrum - Power [m^2]";
                                        break;
                                    case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                        for (int j = 0; j < frequencies.Count; j++)
                                        {
                                            double omega2 = 2 * Math.PI * frequencies[j];
                                            phaseAssignedSpectrumDatas[i].Real[j] = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real()[j];
                                            phaseAssignedSpectrumDatas[i].Imaginary[j] = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary()[j];
                                            Complex PAS = new Complex(phaseAssignedSpectrumDatas[i].Real[j], phaseAssignedSpectrumDatas[i].Imaginary[j]);
                                            PAS /= new Complex(0, omega2);
                                            PAS /= new Complex(0, omega2);
                                            phaseAssignedSpectrumDatas[i].Real[j] = PAS.Real;
                                            phaseAssignedSpectrumDatas[i].Imaginary[j] = PAS.Imaginary;
                                        }
                                        phaseAssignedSpectrumDatas[i].Comment2 = "Phase Assigned Spectrum - Power [(m/s)^2]";
                                        break;
                                    default:
                                        phaseAssignedSpectrumDatas[i].Real = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real().ToArray(); // same scaling
                                        phaseAssignedSpectrumDatas[i].Imaginary = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary().ToArray(); // same scaling
                                        break;
                                }
                                break;
                            case 0:
                                // With 0 the real and imaginary parts are copied unchanged for
                                // every channel.
                                phaseAssignedSpectrumDatas[i].Real = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real().ToArray();
                                phaseAssignedSpectrumDatas[i].Imaginary = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary().ToArray();
                                break;
                            case 1:
                                switch (phaseAssignedSpectrumDatas[i].Comment2)
                                {
                                    case "Phase Assigned Spectrum - Power [m^2]":
                                        // Multiplying twice by j*omega multiplies by -omega^2,
                                        // which is -3948 at 10 Hz.
                                        for (int j = 0; j < frequencies.Count; j++)
                                        {
                                            double omega1 = 2 * Math.PI * frequencies[j];
                                            phaseAssignedSpectrumDatas[i].Real[j] = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real()[j];
                                            phaseAssignedSpectrumDatas[i].Imaginary[j] = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary()[j];
                                            Complex PAS = new Complex(phaseAssignedSpectrumDatas[i].Real[j], phaseAssignedSpectrumDatas[i].Imaginary[j]);
                                            PAS *= new Complex(0, omega1);
                                            PAS *= new Complex(0, omega1);
                                            phaseAssignedSpectrumDatas[i].Real[j] = PAS.Real;
                                            phaseAssignedSpectrumDatas[i].Imaginary[j] = PAS.Imaginary;
                                        }
                                        phaseAssignedSpectrumDatas[i].Comment2 = "Phase Assigned Spectrum - Power [(m/s)^2]";
                                        break;
                                    case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                        for (int j = 0; j < frequencies.Count; j++)
                                        {
                                            double omega1 = 2 * Math.PI * frequencies[j];
                                            phaseAssignedSpectrumDatas[i].Real[j] = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real()[j];
                                            phaseAssignedSpectrumDatas[i].Imaginary[j] = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary()[j];
                                            Complex PAS = new Complex(phaseAssignedSpectrumDatas[i].Real[j], phaseAssignedSpectrumDatas[i].Imaginary[j]);
                                            PAS *= new Complex(0, omega1);
                                            PAS *= new Complex(0, omega1);
                                            phaseAssignedSpectrumDatas[i].Real[j] = PAS.Real;
                                            phaseAssignedSpectrumDatas[i].Imaginary[j] = PAS.Imaginary;
                                        }
                                        phaseAssignedSpectrumDatas[i].Comment2 = "Phase Assigned Spectrum - Power [(m/s^2)^2]";
                                        break;
                                    case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                        phaseAssignedSpectrumDatas[i].Real = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real().ToArray(); // same scaling
                                        phaseAssignedSpectrumDatas[i].Imaginary = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary().ToArray(); // same scaling
                                        break;
                                    default:
                                        phaseAssignedSpectrumDatas[i].Real = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real().ToArray(); // same scaling
                                        phaseAssignedSpectrumDatas[i].Imaginary = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary().ToArray(); // same scaling
                                        break;
                                }
                                break;
                            case 2:
                                switch (phaseAssignedSpectrumDatas[i].Comment2)
                                {
                                    case "Phase Assigned Spectrum - Power [m^2]":
                                        // Four multiplications by j*omega give omega^4, a positive
                                        // real factor, about 1559 at 1 Hz.
                                        for (int j = 0; j < frequencies.Count; j++)
                                        {
                                            double omega1 = 2 * Math.PI * frequencies[j];
                                            phaseAssignedSpectrumDatas[i].Real[j] = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real()[j];
                                            phaseAssignedSpectrumDatas[i].Imaginary[j] = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary()[j];
                                            Complex PAS = new Complex(phaseAssignedSpectrumDatas[i].Real[j], phaseAssignedSpectrumDatas[i].Imaginary[j]);
                                            PAS *= new Complex(0, omega1);
                                            PAS *= new Complex(0, omega1);
                                            PAS *= new Complex(0, omega1);
                                            PAS *= new Complex(0, omega1);
                                            phaseAssignedSpectrumDatas[i].Real[j] = PAS.Real;
                                            phaseAssignedSpectrumDatas[i].Imaginary[j] = PAS.Imaginary;
                                        }
                                        phaseAssignedSpectrumDatas[i].Comment2 = "Phase Assigned Spectrum - Power [(m/s^2)^2]";
                                        break;
                                    case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                        phaseAssignedSpectrumDatas[i].Real = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real().ToArray(); // same scaling
                                        phaseAssignedSpectrumDatas[i].Imaginary = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary().ToArray(); // same scaling
                                        break;
                                    case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                        phaseAssignedSpectrumDatas[i].Real = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real().ToArray(); // same scaling
                                        phaseAssignedSpectrumDatas[i].Imaginary = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary().ToArray(); // same scaling
                                        break;
                                    default:
                                        phaseAssignedSpectrumDatas[i].Real = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Real().ToArray(); // same scaling
                                        phaseAssignedSpectrumDatas[i].Imaginary = waveformstreamingFFTProcessing.ResponsePhaseAssignedSpectrum.Column(i).Imaginary().ToArray(); // same scaling
                                        break;
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    #endregion processing

                    #region saving results
                    // now2 fixes the timestamp for every file this branch writes.
                    path = applicationSettings.DataFolder;
                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);
                    DateTime now2 = DateTime.Now;
                    switch (waveformStreamingTestSettings.ResultFileFormatType)
                    {
                        case ResultFileFormatTypes.XML:
                            // XML output serializes all phase-assigned spectra into one Results
                            // file.
                            xmlSer = new XmlSerializer(typeof(PhaseAssignedSpectrumData[]));
                            using (StreamWriter myStreamWriter = new StreamWriter(path + "\\Waveform Streaming Test - " + now2.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Results.xml", false))
                            {
                                xmlSer.Serialize(myStreamWriter, phaseAssignedSpectrumDatas);
                            }
                            break;
                        case ResultFileFormatTypes.CSV:
                            string unit = "";
                            string row = "";
                            // Complex results use four CSV columns each (real, imaginary,
                            // amplitude, phase), so the Name and comment rows add ",,," after each
                            // entry to keep the names above their first column.
                            var file = new System.IO.StreamWriter(path + "\\Waveform Streaming Test - " + now2.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Phase Assigned Spectra.csv");
                            row = "Name";
                            for (int i = 0; i < phaseAssignedSpectrumDatas.Length; ++i)
                                row += "," + phaseAssignedSpectrumDatas[i].Name + ",,,";
                            file.WriteLine(row);
                            row = "Comment1";
                            for (int i = 0; i < phaseAssignedSpectrumDatas.Length; ++i)
                                row += "," + phaseAssignedSpectrumDatas[i].Comment1 + ",,,";
                            file.WriteLine(row);
                            row = "Comment2";
                            for (int i = 0; i < phaseAssignedSpectrumDatas.Length; ++i)
                                row += "," + phaseAssignedSpectrumDatas[i].Comment2 + ",,,";
                            file.WriteLine(row);
                            file.WriteLine();
                            row = "Frequency [Hz]";
                            for (int i = 0; i < phaseAssignedSpectrumDatas.Length; ++i)
                            {
                                // Removing the prefix and bracket leaves the squared unit, e.g.
                                // "(m/s^2)^2", for the real, imaginary and amplitude headers.
                                unit = phaseAssignedSpectrumDatas[i].Comment2.Replace("Phase Assigned Spectrum - Power [", "").Replace("]", "");
                                row += ",Real [" + unit + "]";
                                row += ",Imaginary [" + unit + "]";
                                row += ",Amplitude [" + unit + "]";
                                row += ",Phase [degrees]";
                            }
                            file.WriteLine(row);
                            for (int j = 0; j < frequencies.Count; ++j)
                            {
                                // Each row holds, for every result, the real part, imaginary part,
                                // amplitude and phase in the header's order.
                                row = frequencies[j].ToString();
                                for (int i = 0; i < phaseAssignedSpectrumDatas.Length; ++i)
                                {
                                    row += "," + phaseAssignedSpectrumDatas[i].Real[j].ToString();
                                    row += "," + phaseAssignedSpectrumDatas[i].Imaginary[j].ToString();
                                    row += "," + phaseAssignedSpectrumDatas[i].GetAmplitude(j).ToString();
                                    row += "," + phaseAssignedSpectrumDatas[i].GetPhase(j, true).ToString();
                                }
                                file.WriteLine(row);
                            }
                            file.Flush();
                            file.Close();
                            file = null;
                            break;
                        case ResultFileFormatTypes.MATLAB:
                            // The first call creates the .mat file with "frequency"; the spectra
                            // are appended after it.
                            Export.MatlabBinaryArray(frequencies.ToArray(), "frequency", path + "\\Waveform Streaming Test - " + now2.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Phase Assigned Spectra.mat", false);
                            for (int i = 0; i < phaseAssignedSpectrumDatas.Length; ++i)
                            {
                                // Each result is rebuilt as a complex vector from Real and
                                // Imaginary and appended as "data_" plus its name.
                                Vector<Complex> PAS = Vector<Complex>.Build.Dense(frequencies.Count);
                                for (int j = 0; j < frequencies.Count; ++j)
                                    PAS[j] = new Complex(phaseAssignedSpectrumDatas[i].Real[j], phaseAssignedSpectrumDatas[i].Imaginary[j]);
                                Export.MatlabBinaryArray(PAS, "data_" + phaseAssignedSpectrumDatas[i].Name.Replace(" ", "_"), path + "\\Waveform Streaming Test - " + now2.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Phase Assigned Spectra.mat", true);
                            }
                            break;
                        default:
                            break;
                    }
                    #endregion saving results
                    #endregion calculating and saving Phase Assigned Spectra
                    break;
                case MeasurementModeTypes.FRF:
                    #region calculating and saving FRFs
                    Console.WriteLine("Calculating FRFs...");
                    // FRF mode turns CalcFRF on and phase-assigned and principal-force off.
                    // CalcCrossSpectrum and CalcOrdinaryCoherence keep the user's values, and
                    // those two flags decide below which extra results are built and saved.
                    waveformStreamingTestSettings.AnalysisFFTSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
                    waveformStreamingTestSettings.AnalysisFFTSettings.AveragingTime = (double)nsamples2 / waveformStreamingTestSettings.AnalysisFFTSettings.SamplingFrequency;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcPhaseAssignedSpectrum = false;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcFRF = true;
                    waveformStreamingTestSettings.AnalysisFFTSettings.CalcPrincipalForce = false;
                    waveformStreamingTestSettings.AnalysisFFTSettings.ReferenceSignalsIndexes = null;
                    // The couples are built from crossChannels exactly as in the phase-assigned
                    // mode, and FRF column i belongs to crossChannels[i].
                    waveformStreamingTestSettings.AnalysisFFTSettings.RespRefCouples = new (int respId, int refId)[crossChannels.Count];
                    for (int i = 0; i < crossChannels.Count; ++i)
                        waveformStreamingTestSettings.AnalysisFFTSettings.RespRefCouples[i] = (respId: crossChannels[i].RespId, refId: crossChannels[i].RefId);

                    #region saving analysis settings
                    xmlSer = new XmlSerializer(typeof(WaveformStreamingTestSettings));
                    using (StreamWriter myStreamWriter = new StreamWriter(userAppDataPath + "\\Waveform Streaming Test Settings.xml", false))
                    {
                        xmlSer.Serialize(myStreamWriter, waveformStreamingTestSettings);
                    }
                    #endregion saving analysis settings

                    #region processing
                    // Block processing is the same as in the other FFT modes.
                    waveformstreamingFFTProcessing = new MultiSIMOFFTProcessing(waveformStreamingTestSettings.AnalysisFFTSettings, activeChannels.Count);
                    waveformstreamingFFTProcessing.ResultsUpdated += WaveformstreamingFFTProcessing_ResultsUpdated;
                    inputMat = Matrix<double>.Build.Dense(waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize, activeChannels.Count);
                    for (int i = 1; i <= waveformStreamingTestSettings.AnalysisFFTSettings.Averages; ++i)
                    {
                        int offset = Overlaping.Calculate_Offset(i, waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize, waveformStreamingTestSettings.AnalysisFFTSettings.Overlap);
                        samples2 = new float[activeChannels.Count * waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize];
                        wartemp.Position = 4 * activeChannels.Count * offset;
                        sampleProvider2.Read(samples2, 0, activeChannels.Count * waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize);
                        for (int j = 0; j < activeChannels.Count * waveformStreamingTestSettings.AnalysisFFTSettings.BlockSize; ++j)
                        {
                            int ia = j % activeChannels.Count;
                            int il = j / activeChannels.Count;
                            inputMat[il, ia] = samples2[j];
                        }
                        waveformstreamingFFTProcessing.Processing(inputMat);
                    }
                    waveformstreamingFFTProcessing.ResultsUpdated -= WaveformstreamingFFTProcessing_ResultsUpdated;
                    wartemp.Close();
                    wartemp.Dispose();
                    wartemp = null;
                    frequencies = new List<double>();
                    for (int i = 0; i < waveformstreamingFFTProcessing.FrequencyAxis.Count; ++i)
                        frequencies.Add(waveformstreamingFFTProcessing.FrequencyAxis[i]);
                    // Auto-spectra are built exactly as in Spectra mode, with the same labels and
                    // unit conversions, and are saved next to the FRFs.
                    autoSpectrums = new AutoSpectrumData[activeChannels.Count];
                    iread = 0;
                    for (int i = 0; i < OutputChannels.Count; ++i)
                        if (OutputChannels[i].IsActive == true && OutputChannels[i].SignalType == GeneratorSignalType.WaveformStreaming)
                        {
                            autoSpectrums[iread] = new AutoSpectrumData(OutputChannels[i].Name, frequencies.ToArray());
                            autoSpectrums[iread].Comment1 = "Waveform Streaming Test";
                            string autoScaling = OutputChannels[i].SensitivityUnit.Replace("/V", "");
                            autoScaling = autoScaling.Replace("²", "^2");
                            if (autoScaling.Contains("/") && !autoScaling.StartsWith("(") && !autoScaling.EndsWith(")"))
                                autoScaling = "(" + autoScaling + ")";
                            autoSpectrums[iread].Comment2 = "Autospectrum - Power [" + autoScaling + "^2]";
                            ++iread;
                        }
                    for (int i = 0; i < InputChannels.Count; ++i)
                        if (InputChannels[i].IsActive == true)
                        {
                            autoSpectrums[iread] = new AutoSpectrumData(InputChannels[i].Name, frequencies.ToArray());
                            autoSpectrums[iread].Comment1 = "Waveform Streaming Test";
                            string autoScaling = InputChannels[i].SensitivityUnit.Replace("mV/", "");
                            autoScaling = autoScaling.Replace("²", "^2");
                            if (autoScaling.Contains("/") && !autoScaling.StartsWith("(") && !autoScaling.EndsWith(")"))
                                autoScaling = "(" + autoScaling + ")";
                            autoSpectrums[iread].Comment2 = "Autospectrum - Power [" + autoScaling + "^2]";
                            ++iread;
                        }
                    // Power scaling as in Spectra mode, omega^2 per step. Example:
                    // IntegrateDifferentiate 1 turns "[m^2]" into "[(m/s)^2]" by multiplying by
                    // omega^2.
                    for (int i = 0; i < activeChannels.Count; i++)
                        switch (applicationSettings.IntegrateDifferentiate)
                        {
                            case -2:
                                switch (autoSpectrums[i].Comment2)
                                {
                                    case "Autospectrum - Power [m^2]":
                                        autoSpectrums[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray(); // same scaling
                                        break;
                                    case "Autospectrum - Power [(m/s)^2]":
                                        autoSpectrums[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray(); // same scaling
                                        break;
                                    case "Autospectrum - Power [(m/s^2)^2]":
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double omega2 = 2 * Math.PI * frequencies[j];
                                            autoSpectrums[i].Amplitude[j] = waveformstreamingFFTProcessing.AutoSpectrum.Column(i)[j] * (1 / Math.Pow(omega2, 4));
                                        }
                                        autoSpectrums[i].Comment2 = "Autospectrum - Power [m^2]";
                                        break;
                                    default:
                                        autoSpectrums[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray(); // same scaling
                                        break;
                                }
                                break;
                            case -1:
                                switch (autoSpectrums[i].Comment2)
                                {
                                    case "Autospectrum - Power [m^2]":
                                        autoSpectrums[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray(); // same scaling
                                        break;
                                    case "Autospectrum - Power [(m/s)^2]":
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double omega1 = 2 * Math.PI * frequencies[j];
                                            autoSpectrums[i].Amplitude[j] = waveformstreamingFFTProcessing.AutoSpectrum.Column(i)[j] * (1 / Math.Pow(omega1, 2));
                                        }
                                        autoSpectrums[i].Comment2 = "Autospectrum - Power [m^2]";
                                        break;
                                    case "Autospectrum - Power [(m/s^2)^2]":
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double omega2 = 2 * Math.PI * frequencies[j];
                                            autoSpectrums[i].Amplitude[j] = waveformstreamingFFTProcessing.AutoSpectrum.Column(i)[j] * (1 / Math.Pow(omega2, 2));
                                        }
                                        autoSpectrums[i].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                        break;
                                    default:
                                        autoSpectrums[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray(); // same scaling
                                        break;
                                }
                                break;
                            case 0:
                                autoSpectrums[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray();
                                break;
                            case 1:
                                switch (autoSpectrums[i].Comment2)
                                {
                                    case "Autospectrum - Power [m^2]":
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double omega1 = 2 * Math.PI * frequencies[j];
                                            autoSpectrums[i].Amplitude[j] = waveformstreamingFFTProcessing.AutoSpectrum.Column(i)[j] * Math.Pow(omega1, 2);
                                        }
                                        autoSpectrums[i].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                        break;
                                    case "Autospectrum - Power [(m/s)^2]":
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double omega1 = 2 * Math.PI * frequencies[j];
                                            autoSpectrums[i].Amplitude[j] = waveformstreamingFFTProcessing.AutoSpectrum.Column(i)[j] * Math.Pow(omega1, 2);
                                        }
                                        autoSpectrums[i].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                        break;
                                    case "Autospectrum - Power [(m/s^2)^2]":
                                        autoSpectrums[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray(); // same scaling
                                        break;
                                    default:
                                        autoSpectrums[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray(); // same scaling
                                        break;
                                }
                                break;
                            case 2:
                                switch (autoSpectrums[i].Comment2)
                                {
                                    case "Autospectrum - Power [m^2]":
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double omega1 = 2 * Math.PI * frequencies[j];
                                            autoSpectrums[i].Amplitude[j] = waveformstreamingFFTProcessing.AutoSpectrum.Column(i)[j] * Math.Pow(omega1, 4);
                                        }
                                        autoSpectrums[i].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                        break;
                                    case "Autospectrum - Power [(m/s)^2]":
                                        autoSpectrums[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray(); // same scaling
                                        break;
                                    case "Autospectrum - Power [(m/s^2)^2]":
                                        autoSpectrums[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray(); // same scaling
                                        break;
                                    default:
                                        autoSpectrums[i].Amplitude = waveformstreamingFFTProcessing.AutoSpectrum.Column(i).ToArray(); // same scaling
                                        break;
                                }
                                break;
                            default:
                                break;
                        }
                    // Cross-spectra are created only when CalcCrossSpectrum is set; otherwise the
                    // array keeps null entries, and the save code checks the same flag before
                    // reading them.
                    CrossSpectrumData[] crossSpectrumDatas = new CrossSpectrumData[crossChannels.Count];
                    if (waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum)
                    {
                        respName = "";
                        respScaling = "";
                        refName = "";
                        refScaling = "";
                        for (int i = 0; i < crossChannels.Count; ++i)
                        {
                            respName = crossChannels[i].RespChannelName;
                            // crossSpectrumDatas[i] matches crossChannels[i] and column i of
                            // ResponseCrossSpectrum.
                            refName = crossChannels[i].RefChannelName;
                            // The reference may be an input here, so an input unit is looked up
                            // for the reference too.
                            if (OutputChannels.Find(c => c.Name == respName) != null)
                                respScaling = OutputChannels.Find(c => c.Name == respName).SensitivityUnit.Replace("/V", "");
                            if (InputChannels.Find(c => c.Name == respName) != null)
                                respScaling = InputChannels.Find(c => c.Name == respName).SensitivityUnit.Replace("mV/", "");
                            if (OutputChannels.Find(c => c.Name == refName) != null)
                                refScaling = OutputChannels.Find(c => c.Name == refName).SensitivityUnit.Replace("/V", "");
                            if (InputChannels.Find(c => c.Name == refName) != null)
                                refScaling = InputChannels.Find(c => c.Name == refName).SensitivityUnit.Replace("mV/", "");
                            // The label is "Cross-spectrum - [resp.ref]", with both units
                            // formatted like the auto-spectrum units.
                            crossSpectrumDatas[i] = new CrossSpectrumData(respName + " - " + refName, frequencies.Count);
                            crossSpectrumDatas[i].Comment1 = "Waveform Streaming Test";
                            respScaling = respScaling.Replace("²", "^2");
                            if (respScaling.Contains("/") && !respScaling.StartsWith("(") && !respScaling.EndsWith(")"))
                                respScaling = "(" + respScaling + ")";
                            refScaling = refScaling.Replace("²", "^2");
                            if (refScaling.Contains("/") && !refScaling.StartsWith("(") && !refScaling.EndsWith(")"))
                                refScaling = "(" + refScaling + ")";
                            crossSpectrumDatas[i].Comment2 = "Cross-spectrum - [" + respScaling + "." + refScaling + "]";
                            crossSpectrumDatas[i].Frequencies = frequencies.ToArray();
                            // The processor's values are loaded first; any scaling below is
                            // applied to these arrays in place.
                            crossSpectrumDatas[i].Real = waveformstreamingFFTProcessing.ResponseCrossSpectrum.Column(i).Real().ToArray();
                            crossSpectrumDatas[i].Imaginary = waveformstreamingFFTProcessing.ResponseCrossSpectrum.Column(i).Imaginary().ToArray();
                            // Response and reference conversions multiply into one factor that
                            // starts at 1 for every frequency, because a cross-spectrum is a
                            // product of both signals' spectra. Example: -1 with both sides
                            // "(m/s^2)" gives 1/(j*omega)^2 = -1/omega^2 and the label
                            // "[(m/s).(m/s)]".
                            Vector<Complex> scalingFactor = Vector<Complex>.Build.Dense(frequencies.Count, new Complex(1, 0));
                            string scaling = respScaling;
                            string scaling2 = refScaling;
                            // Only "m", "(m/s)" and "(m/s^2)" are converted; any other unit, such
                            // as "Pa", keeps factor 1 and its label.
                            switch (applicationSettings.IntegrateDifferentiate)
                            {
                                case -2:
                                    switch (respScaling)
                                    {
                                        case "m":
                                            scaling = "m";
                                            break;
                                        case "(m/s)":
                                            scaling = "(m/s)";
                                            break;
                                        // With -2, only acceleration is converted, and only to
                                        // displacement, by dividing by (j*omega)^2; displacement
                                        // and velocity keep their scaling.
                                        case "(m/s^2)":
                                            scaling = "m";
                                            for (int j = 0; j < frequencies.Count; ++j)
                                            {
                                                double omega2 = 2 * Math.PI * frequencies[j];
                                                scalingFactor[j] = scalingFactor[j] / new Complex(0, omega2);
                                                scalingFactor[j] = scalingFactor[j] / new Complex(0, omega2);
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                    switch (refScaling)
                                    {
                                        case "m":
                                            scaling2 = "m";
                                            break;
                                        case "(m/s)":
                                            scaling2 = "(m/s)";
                                            break;
                                        case "(m/s^2)":
                                            scaling2 = "m";
                                            for (int j = 0; j < frequencies.Count; ++j)
                                            {
                                                double omega2 = 2 * Math.PI * frequencies[j];
                                                scalingFactor[j] = scalingFactor[j] / new Complex(0, omega2);
                                                scalingFactor[j] = scalingFactor[j] / new Complex(0, omega2);
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                    // The combined factor is applied once per frequency to the
                                    // stored complex value.
                                    for (int j = 0; j < frequencies.Count; ++j)
                                    {
                                        Complex CS = new Complex(crossSpectrumDatas[i].Real[j], crossSpectrumDatas[i].Imaginary[j]);
                                        CS *= scalingFactor[j];
                                        crossSpectrumDatas[i].Real[j] = CS.Real;
                                        crossSpectrumDatas[i].Imaginary[j] = CS.Imaginary;
                                    }
                                    crossSpectrumDatas[i].Comment2 = "Cross-spectrum - [" + scaling + "." + scaling2 + "]";
                                    break;
                                case -1:
                                    switch (respScaling)
                                    {
                                        case "m":
                                            scaling = "m";
                                            break;
                                        case "(m/s)":
                                            scaling = "m";
                                            for (int j = 0; j < frequencies.Count; ++j)
                                            {
                                                double omega1 = 2 * Math.PI * frequencies[j];
                                                // One integration divides by j*omega, so velocity
                                                // becomes displacement.
                                                scalingFactor[j] = scalingFactor[j] / new Complex(0, omega1);
                                            }
                                            break;
                                        case "(m/s^2)":
                                            scaling = "(m/s)";
                                            for (int j = 0; j < frequencies.Count; ++j)
                                            {
                                                double omega2 = 2 * Math.PI * frequencies[j];
                                                scalingFactor[j] = scalingFactor[j] / new Complex(0, omega2);
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                    switch (refScaling)
                                    {
                                        case "m":
                                            scaling2 = "m";
                                            break;
                                        case "(m/s)":
                                            scaling2 = "m";
                                            for (int j = 0; j < frequencies.Count; ++j)
                                            {
                                                double omega1 = 2 * Math.PI * frequencies[j];
                                                scalingFactor[j] = scalingFactor[j] / new Complex(0, omega1);
                                            }
                                            break;
                                        case "(m/s^2)":
                                            scaling2 = "(m/s)";
                                            for (int j = 0; j < frequencies.Count; ++j)
                                            {
                                                double omega2 = 2 * Math.PI * frequencies[j];
                                                scalingFactor[j] = scalingFactor[j] / new Complex(0, omega2);
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                    for (int j = 0; j < frequencies.Count; ++j)
                                    {
                                        Complex CS = new Complex(crossSpectrumDatas[i].Real[j], crossSpectrumDatas[i].Imaginary[j]);
                                        CS *= scalingFactor[j];
                                        crossSpectrumDatas[i].Real[j] = CS.Real;
                                        crossSpectrumDatas[i].Imaginary[j] = CS.Imaginary;
                                    }
                                    crossSpectrumDatas[i].Comment2 = "Cross-spectrum - [" + scaling + "." + scaling2 + "]";
                                    break;
                                // With 0 the processor's values are reloaded unchanged and the
                                // original label stays.
                                case 0:
                                    crossSpectrumDatas[i].Real = waveformstreamingFFTProcessing.ResponseCrossSpectrum.Column(i).Real().ToArray();
                                    crossSpectrumDatas[i].Imaginary = waveformstreamingFFTProcessing.ResponseCrossSpectrum.Column(i).Imaginary().ToArray();
                                    break;
                                case 1:
                                    switch (respScaling)
                                    {
                                        // Each differentiation multiplies by j*omega; acceleration
                                        // is left as it is.
                                        case "m":
                                            scaling = "(m/s)";
                                            for (int j = 0; j < frequencies.Count; ++j)
                                            {
                                                double omega1 = 2 * Math.PI * frequencies[j];
                                                scalingFactor[j] = scalingFactor[j] * new Complex(0, omega1);
                                            }
                                            break;
                                        case "(m/s)":
                                            scaling = "(m/s^2)";
                                            for (int j = 0; j < frequencies.Count; ++j)
                                            {
                                                double omega1 = 2 * Math.PI * frequencies[j];
                                                scalingFactor[j] = scalingFactor[j] * new Complex(0, omega1);
                                            }
                                            break;
                                        case "(m/s^2)":
                                            scaling = "(m/s^2)";
                                            break;
                                        default:
                                            break;
                                    }
                                    switch (refScaling)
                                    {
                                        case "m":
                                            scaling2 = "(m/s)";
                                            for (int j = 0; j < frequencies.Count; ++j)
                                            {
                                                double omega1 = 2 * Math.PI * frequencies[j];
                                                scalingFactor[j] = scalingFactor[j] * new Complex(0, omega1);
                                            }
                                            break;
                                        case "(m/s)":
                                            scaling2 = "(m/s^2)";
                                            for (int j = 0; j < frequencies.Count; ++j)
                                            {
                                                double omega1 = 2 * Math.PI * frequencies[j];
                                                scalingFactor[j] = scalingFactor[j] * new Complex(0, omega1);
                                            }
                                            break;
                                        case "(m/s^2)":
                                            scaling2 = "(m/s^2)";
                                            break;
                                        default:
                                            break;
                                    }
                                    for (int j = 0; j < frequencies.Count; ++j)
                                    {
                                        Complex CS = new Complex(crossSpectrumDatas[i].Real[j], crossSpectrumDatas[i].Imaginary[j]);
                                        CS *= scalingFactor[j];
                                        crossSpectrumDatas[i].Real[j] = CS.Real;
                                        crossSpectrumDatas[i].Imaginary[j] = CS.Imaginary;
                                    }
                                    crossSpectrumDatas[i].Comment2 = "Cross-spectrum - [" + scaling + "." + scaling2 + "]";
                                    break;
                                case 2:
                                    switch (respScaling)
                                    {
                                        // Two differentiations apply only to displacement,
                                        // multiplying by (j*omega)^2 = -omega^2; velocity and
                                        // acceleration keep their scaling.
                                        case "m":
                                            scaling = "(m/s^2)";
                                            for (int j = 0; j < frequencies.Count; ++j)
                                            {
                                                double omega1 = 2 * Math.PI * frequencies[j];
                                                scalingFactor[j] = scalingFactor[j] * new Complex(0, omega1);
                                                scalingFactor[j] = scalingFactor[j] * new Complex(0, omega1);
                                            }
                                            break;
                                        case "(m/s)":
                                            scaling = "(m/s)";
                                            break;
                                        case "(m/s^2)":
                                            scaling = "(m/s^2)";
                                            break;
                                        default:
                                            break;
                                    }
                                    switch (refScaling)
                                    {
                                        case "m":
                                            scaling2 = "(m/s^2)";
                                            for (int j = 0; j < frequencies.Count; ++j)
                                            {
                                                double omega1 = 2 * Math.PI * frequencies[j];
                                                scalingFactor[j] = scalingFactor[j] * new Complex(0, omega1);
                                                scalingFactor[j] = scalingFactor[j] * new Complex(0, omega1);
                                            }
                                            break;
                                        case "(m/s)":
                                            scaling2 = "(m/s)";
                                            break;
                                        case "(m/s^2)":
                                            scaling2 = "(m/s^2)";
                                            break;
                                        default:
                                            break;
                                    }
                                    for (int j = 0; j < frequencies.Count; ++j)
                                    {
                                        Complex CS = new Complex(crossSpectrumDatas[i].Real[j], crossSpectrumDatas[i].Imaginary[j]);
                                        CS *= scalingFactor[j];
                                        crossSpectrumDatas[i].Real[j] = CS.Real;
                                        crossSpectrumDatas[i].Imaginary[j] = CS.Imaginary;
                                    }
                                    crossSpectrumDatas[i].Comment2 = "Cross-spectrum - [" + scaling + "." + scaling2 + "]";
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    // FRFs are always built in this mode, one per crossChannels entry, matching
                    // column i of Frf.
                    FRFData[] frfDatas = new FRFData[crossChannels.Count];
                    respName = "";
                    respScaling = "";
                    refName = "";
                    refScaling = "";
                    for (int i = 0; i < crossChannels.Count; ++i)
                    {
                        respName = crossChannels[i].RespChannelName;
                        refName = crossChannels[i].RefChannelName;
                        if (OutputChannels.Find(c => c.Name == respName) != null)
                            respScaling = OutputChannels.Find(c => c.Name == respName).SensitivityUnit.Replace("/V", "");
                        if (InputChannels.Find(c => c.Name == respName) != null)
                            respScaling = InputChannels.Find(c => c.Name == respName).SensitivityUnit.Replace("mV/", "");
                        if (OutputChannels.Find(c => c.Name == refName) != null)
                            refScaling = OutputChannels.Find(c => c.Name == refName).SensitivityUnit.Replace("/V", "");
                        if (InputChannels.Find(c => c.Name == refName) != null)
                            refScaling = InputChannels.Find(c => c.Name == refName).SensitivityUnit.Replace("mV/", "");
                        frfDatas[i] = new FRFData(respName + " - " + refName, frequencies.Count);
                        frfDatas[i].Comment1 = "Waveform Streaming Test";
                        respScaling = respScaling.Replace("²", "^2");
                        if (respScaling.Contains("/") && !respScaling.StartsWith("(") && !respScaling.EndsWith(")"))
                            respScaling = "(" + respScaling + ")";
                        refScaling = refScaling.Replace("²", "^2");
                        if (refScaling.Contains("/") && !refScaling.StartsWith("(") && !refScaling.EndsWith(")"))
                            refScaling = "(" + refScaling + ")";
                        // The label is "FRF - [resp/ref]", e.g. "FRF - [(m/s^2)/N]" for an
                        // acceleration response over a force reference in N.
                        frfDatas[i].Comment2 = "FRF - [" + respScaling + "/" + refScaling + "]";
                        frfDatas[i].Frequencies = frequencies.ToArray();
                        frfDatas[i].Real = waveformstreamingFFTProcessing.Frf.Column(i).Real().ToArray();
                        frfDatas[i].Imaginary = waveformstreamingFFTProcessing.Frf.Column(i).Imaginary().ToArray();
                        // An FRF is response divided by reference, so the response conversion
                        // multiplies into the factor while the reference conversion is applied
                        // inverted. Example: -1 with response "(m/s^2)" and reference "(m/s)"
                        // gives (1/(j*omega))*(j*omega) = 1, and only the label changes, to
                        // "[(m/s)/m]".
                        Vector<Complex> scalingFactor = Vector<Complex>.Build.Dense(frequencies.Count, new Complex(1, 0));
                        string scaling = respScaling;
                        string scaling2 = refScaling;
                        switch (applicationSettings.IntegrateDifferentiate)
                        {
                            case -2:
                                switch (respScaling)
                                {
                                    case "m":
                                        scaling = "m";
                                        break;
                                    case "(m/s)":
                                        scaling = "(m/s)";
                                        break;
                                    case "(m/s^2)":
                                        scaling = "m";
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double omega2 = 2 * Math.PI * frequencies[j];
                                            scalingFactor[j] = scalingFactor[j] / new Complex(0, omega2);
                                            scalingFactor[j] = scalingFactor[j] / new Complex(0, omega2);
                                        }
                                        break;
                                    default:
                                        break;
                                }
                                // For the reference, -2 multiplies by (j*omega)^2 instead of
                                // dividing, the inverse of the response side.
                                switch (refScaling)
                                {
                                    case "m":
                                        scaling2 = "m";
                                        break;
                                    case "(m/s)":
                                        scaling2 = "(m/s)";
                                        break;
                                    case "(m/s^2)":
                                        scaling2 = "m";
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double omega2 = 2 * Math.PI * frequencies[j];
                                            scalingFactor[j] = scalingFactor[j] * new Complex(0, omega2);
                                            scalingFactor[j] = scalingFactor[j] * new Complex(0, omega2);
                                        }
                                        break;
                                    default:
                                        break;
                                }
                                for (int j = 0; j < frequencies.Count; ++j)
                                {
                                    Complex FRF = new Complex(frfDatas[i].Real[j], frfDatas[i].Imaginary[j]);
                                    FRF *= scalingFactor[j];
                                    frfDatas[i].Real[j] = FRF.Real;
                                    frfDatas[i].Imaginary[j] = FRF.Imaginary;
                                }
                                frfDatas[i].Comment2 = "FRF - [" + scaling + "/" + scaling2 + "]";
                                break;
                            case -1:
                                switch (respScaling)
                                {
                                    case "m":
                                        scaling = "m";
                                        break;
                                    case "(m/s)":
                                        // Integrating the response divides by j*omega.
                                        scaling = "m";
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double omega1 = 2 * Math.PI * frequencies[j];
                                            scalingFactor[j] = scalingFactor[j] / new Complex(0, omega1);
                                        }
                                        break;
                                    case "(m/s^2)":
                                        scaling = "(m/s)";
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double omega2 = 2 * Math.PI * frequencies[j];
                                            scalingFactor[j] = scalingFactor[j] / new Complex(0, omega2);
                                        }
                                        break;
                                    default:
                                        break;
                                }
                                // Integrating the reference multiplies the factor by j*omega,
                                // since the reference sits in the denominator.
                                switch (refScaling)
                                {
                                    case "m":
                                        scaling2 = "m";
                                        break;
                                    case "(m/s)":
                                        scaling2 = "m";
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double omega1 = 2 * Math.PI * frequencies[j];
                                            scalingFactor[j] = scalingFactor[j] * new Complex(0, omega1);
                                        }
                                        break;
                                    case "(m/s^2)":
                                        scaling2 = "(m/s)";
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double omega2 = 2 * Math.PI * frequencies[j];
                                            scalingFactor[j] = scalingFactor[j] * new Complex(0, omega2);
                                        }
                                        break;
                                    default:
                                        break;
                                }
                                for (int j = 0; j < frequencies.Count; ++j)
                                {
                                    Complex FRF = new Complex(frfDatas[i].Real[j], frfDatas[i].Imaginary[j]);
                                    FRF *= scalingFactor[j];
                                    frfDatas[i].Real[j] = FRF.Real;
                                    frfDatas[i].Imaginary[j] = FRF.Imaginary;
                                }
                                frfDatas[i].Comment2 = "FRF - [" + scaling + "/" + scaling2 + "]";
                                break;
                            // With 0 the FRF values are reloaded unchanged with the original
                            // label.
                            case 0:
                                frfDatas[i].Real = waveformstreamingFFTProcessing.Frf.Column(i).Real().ToArray();
                                frfDatas[i].Imaginary = waveformstreamingFFTProcessing.Frf.Column(i).Imaginary().ToArray();
                                break;
                            case 1:
                                switch (respScaling)
                                {
                                    case "m":
                                        scaling = "(m/s)";
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double omega1 = 2 * Math.PI * frequencies[j];
                                            scalingFactor[j] = scalingFactor[j] * new Complex(0, omega1);
                                        }
                                        break;
                                    case "(m/s)":
                                        scaling = "(m/s^2)";
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double omega1 = 2 * Math.PI * frequencies[j];
                                            scalingFactor[j] = scalingFactor[j] * new Complex(0, omega1);
                                        }
                                        break;
                                    case "(m/s^2)":
                                        scaling = "(m/s^2)";
                                        break;
                                    default:
                                        break;
                                }
                                // With differentiation the reference side divides by j*omega,
                                // again the inverse of the response side. Example: 1 with response
                                // and reference both "m" gives factor 1 and the label
                                // "[(m/s)/(m/s)]".
                                switch (refScaling)
                                {
                                    case "m":
                                        scaling2 = "(m/s)";
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double omega1 = 2 * Math.PI * frequencies[j];
                                            scalingFactor[j] = scalingFactor[j] / new Complex(0, omega1);
                                        }
                                        break;
                                    case "(m/s)":
                                        scaling2 = "(m/s^2)";
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double omega1 = 2 * Math.PI * frequencies[j];
                                            scalingFactor[j] = scalingFactor[j] / new Complex(0, omega1);
                                        }
                                        break;
                                    case "(m/s^2)":
                                        scaling2 = "(m/s^2)";
                                        break;
                                    default:
                                        break;
                                }
                                for (int j = 0; j < frequencies.Count; ++j)
                                {
                                    Complex FRF = new Complex(frfDatas[i].Real[j], frfDatas[i].Imaginary[j]);
                                    FRF *= scalingFactor[j];
                                    frfDatas[i].Real[j] = FRF.Real;
                                    frfDatas[i].Imaginary[j] = FRF.Imaginary;
                                }
                                frfDatas[i].Comment2 = "FRF - [" + scaling + "/" + scaling2 + "]";
                                break;
                            case 2:
                                switch (respScaling)
                                {
                                    case "m":
                                        scaling = "(m/s^2)";
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double omega1 = 2 * Math.PI * frequencies[j];
                                            scalingFactor[j] = scalingFactor[j] * new Complex(0, omega1);
                                            scalingFactor[j] = scalingFactor[j] * new Complex(0, omega1);
                                        }
                                        break;
                                    case "(m/s)":
                                        scaling = "(m/s)";
                                        break;
                                    case "(m/s^2)":
                                        scaling = "(m/s^2)";
                                        break;
                                    default:
                                        break;
                                }
                                switch (refScaling)
                                {
                                    case "m":
                                        scaling2 = "(m/s^2)";
                                        for (int j = 0; j < frequencies.Count; ++j)
                                        {
                                            double omega1 = 2 * Math.PI * frequencies[j];
                                            // Two differentiations of a displacement reference
                                            // divide by (j*omega)^2.
                                            scalingFactor[j] = scalingFactor[j] / new Complex(0, omega1);
                                            scalingFactor[j] = scalingFactor[j] / new Complex(0, omega1);
                                        }
                                        break;
                                    case "(m/s)":
                                        scaling2 = "(m/s)";
                                        break;
                                    case "(m/s^2)":
                                        scaling2 = "(m/s^2)";
                                        break;
                                    default:
                                        break;
                                }
                                for (int j = 0; j < frequencies.Count; ++j)
                                {
                                    Complex FRF = new Complex(frfDatas[i].Real[j], frfDatas[i].Imaginary[j]);
                                    FRF *= scalingFactor[j];
                                    frfDatas[i].Real[j] = FRF.Real;
                                    frfDatas[i].Imaginary[j] = FRF.Imaginary;
                                }
                                frfDatas[i].Comment2 = "FRF - [" + scaling + "/" + scaling2 + "]";
                                break;
                            default:
                                break;
                        }
                    }
                    // Coherence is copied only when CalcOrdinaryCoherence is set. It has no unit,
                    // is never rescaled and is labelled "Coherence - []".
                    CoherenceData[] coherenceDatas = new CoherenceData[crossChannels.Count];
                    if (waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                    {
                        respName = "";
                        refName = "";
                        for (int i = 0; i < crossChannels.Count; ++i)
                        {
                            respName = crossChannels[i].RespChannelName;
                            refName = crossChannels[i].RefChannelName;
                            coherenceDatas[i] = new CoherenceData(respName + " - " + refName, frequencies.Count);
                            coherenceDatas[i].Comment1 = "Waveform Streaming Test";
                            coherenceDatas[i].Comment2 = "Coherence - []";
                            coherenceDatas[i].Frequencies = frequencies.ToArray();
                            // Column i of Coherence matches crossChannels[i], like the FRF
                            // columns.
                            coherenceDatas[i].Value = waveformstreamingFFTProcessing.Coherence.Column(i).ToArray();
                        }
                    }
                    #endregion processing

                    #region saving results
                    path = applicationSettings.DataFolder;
                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);
                    DateTime now3 = DateTime.Now;
                    switch (waveformStreamingTestSettings.ResultFileFormatType)
                    {
                        case ResultFileFormatTypes.XML:
                            // Name arrays are filled only for result types that were computed; the
                            // others stay null-filled arrays of the same length.
                            string[] namesAmplitudes = new string[autoSpectrums.Length];
                            for (int i = 0; i < autoSpectrums.Length; ++i)
                                namesAmplitudes[i] = autoSpectrums[i].Name;
                            string[] namesCrossSpectrums = new string[crossSpectrumDatas.Length];
                            if (waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum)
                                for (int i = 0; i < crossSpectrumDatas.Length; ++i)
                                    namesCrossSpectrums[i] = crossSpectrumDatas[i].Name;
                            string[] namesFRFs = new string[frfDatas.Length];
                            for (int i = 0; i < frfDatas.Length; ++i)
                                namesFRFs[i] = frfDatas[i].Name;
                            string[] namesCoherences = new string[coherenceDatas.Length];
                            if (waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                                for (int i = 0; i < coherenceDatas.Length; ++i)
                                    namesCoherences[i] = coherenceDatas[i].Name;
                            // MixedData gets counts, names and sizes for auto-spectra,
                            // cross-spectra, FRFs and coherences, and the four flag combinations
                            // pass 0 and null for types not computed. Sizes come from the first
                            // element, so at least one auto-spectrum and one FRF must exist, plus
                            // one cross-spectrum or coherence when its flag is set.
                            MixedData mixedData = null;
                            if (!waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum && !waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                mixedData = new MixedData(autoSpectrums.Length, namesAmplitudes, autoSpectrums[0].Size, 0, null, 0, frfDatas.Length, namesFRFs, frfDatas[0].Size, 0, null, 0, 0, null, 0);
                                for (int i = 0; i < autoSpectrums.Length; ++i)
                                    mixedData.autoSpectrumDatas[i] = autoSpectrums[i];
                                for (int i = 0; i < frfDatas.Length; ++i)
                                    mixedData.frfDatas[i] = frfDatas[i];
                            }
                            if (waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum && !waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                mixedData = new MixedData(autoSpectrums.Length, namesAmplitudes, autoSpectrums[0].Size, crossSpectrumDatas.Length, namesCrossSpectrums, crossSpectrumDatas[0].Size, frfDatas.Length, namesFRFs, frfDatas[0].Size, 0, null, 0, 0, null, 0);
                                for (int i = 0; i < autoSpectrums.Length; ++i)
                                    mixedData.autoSpectrumDatas[i] = autoSpectrums[i];
                                for (int i = 0; i < crossSpectrumDatas.Length; ++i)
                                    mixedData.crossSpectrumDatas[i] = crossSpectrumDatas[i];
                                for (int i = 0; i < frfDatas.Length; ++i)
                                    mixedData.frfDatas[i] = frfDatas[i];
                            }
                            if (!waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum && waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                mixedData = new MixedData(autoSpectrums.Length, namesAmplitudes, autoSpectrums[0].Size, 0, null, 0, frfDatas.Length, namesFRFs, frfDatas[0].Size, coherenceDatas.Length, namesCoherences, coherenceDatas[0].Size, 0, null, 0);
                                for (int i = 0; i < autoSpectrums.Length; ++i)
                                    mixedData.autoSpectrumDatas[i] = autoSpectrums[i];
                                for (int i = 0; i < frfDatas.Length; ++i)
                                    mixedData.frfDatas[i] = frfDatas[i];
                                for (int i = 0; i < coherenceDatas.Length; ++i)
                                    mixedData.coherenceDatas[i] = coherenceDatas[i];
                            }
                            if (waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum && waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                mixedData = new MixedData(autoSpectrums.Length, namesAmplitudes, autoSpectrums[0].Size, crossSpectrumDatas.Length, namesCrossSpectrums, crossSpectrumDatas[0].Size, frfDatas.Length, namesFRFs, frfDatas[0].Size, coherenceDatas.Length, namesCoherences, coherenceDatas[0].Size, 0, null, 0);
                                for (int i = 0; i < autoSpectrums.Length; ++i)
                                    mixedData.autoSpectrumDatas[i] = autoSpectrums[i];
                                for (int i = 0; i < crossSpectrumDatas.Length; ++i)
                                    mixedData.crossSpectrumDatas[i] = crossSpectrumDatas[i];
                                for (int i = 0; i < frfDatas.Length; ++i)
                                    mixedData.frfDatas[i] = frfDatas[i];
                                for (int i = 0; i < coherenceDatas.Length; ++i)
                                    mixedData.coherenceDatas[i] = coherenceDatas[i];
                            }
                            // A single Results XML file holds the combined object.
                            xmlSer = new XmlSerializer(typeof(MixedData));
                            using (StreamWriter myStreamWriter = new StreamWriter(path + "\\Waveform Streaming Test - " + now3.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Results.xml", false))
                            {
                                xmlSer.Serialize(myStreamWriter, mixedData);
                            }
                            break;
                        case ResultFileFormatTypes.CSV:
                            respScaling = "";
                            string row = "";
                            // The CSV save writes up to four files that share one timestamp:
                            // Spectra and FRFs always, Cross-spectra and Coherences only when
                            // their flags are set.
                            var file = new System.IO.StreamWriter(path + "\\Waveform Streaming Test - " + now3.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Spectra.csv");
                            row = "Name";
                            for (int i = 0; i < autoSpectrums.Length; ++i)
                                row += "," + autoSpectrums[i].Name;
                            file.WriteLine(row);
                            row = "Comment1";
                            for (int i = 0; i < autoSpectrums.Length; ++i)
                                row += "," + autoSpectrums[i].Comment1;
                            file.WriteLine(row);
                            row = "Comment2";
                            for (int i = 0; i < autoSpectrums.Length; ++i)
                                row += "," + autoSpectrums[i].Comment2;
                            file.WriteLine(row);
                            file.WriteLine();
                            row = "Frequency [Hz]";
                            for (int i = 0; i < autoSpectrums.Length; ++i)
                            {
                                // Here respScaling only holds the unit text cut out of each
                                // Comment2.
                                respScaling = autoSpectrums[i].Comment2.Replace("Autospectrum - Power [", "").Replace("]", "");
                                row += ",Amplitude [" + respScaling + "]";
                            }
                            file.WriteLine(row);
                            for (int j = 0; j < frequencies.Count; ++j)
                            {
                                row = frequencies[j].ToString();
                                for (int i = 0; i < autoSpectrums.Length; ++i)
                                    row += "," + autoSpectrums[i].Amplitude[j].ToString();
                                file.WriteLine(row);
                            }
                            file.Flush();
                            file.Close();
                            file = null;
                            if (waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum)
                            {
                                // Cross-spectra and FRFs use the same four-column layout as the
                                // phase-assigned spectra, with ",,," padding in the header rows.
                                file = new System.IO.StreamWriter(path + "\\Waveform Streaming Test - " + now3.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Cross-spectra.csv");
                                row = "Name";
                                for (int i = 0; i < crossSpectrumDatas.Length; ++i)
                                    row += "," + crossSpectrumDatas[i].Name + ",,,";
                                file.WriteLine(row);
                                row = "Comment1";
                                for (int i = 0; i < crossSpectrumDatas.Length; ++i)
                                    row += "," + crossSpectrumDatas[i].Comment1 + ",,,";
                                file.WriteLine(row);
                                row = "Comment2";
                                for (int i = 0; i < crossSpectrumDatas.Length; ++i)
                                    row += "," + crossSpectrumDatas[i].Comment2 + ",,,";
                                file.WriteLine(row);
                                file.WriteLine();
                                row = "Frequency [Hz]";
                                for (int i = 0; i < crossSpectrumDatas.Length; ++i)
                                {
                                    respScaling = crossSpectrumDatas[i].Comment2.Replace("Cross-spectrum - [", "").Replace("]", "");
                                    row += ",Real [" + respScaling + "]";
                                    row += ",Imaginary [" + respScaling + "]";
                                    row += ",Amplitude [" + respScaling + "]";
                                    row += ",Phase [degrees]";
                                }
                                file.WriteLine(row);
                                for (int j = 0; j < frequencies.Count; ++j)
                                {
                                    row = frequencies[j].ToString();
                                    for (int i = 0; i < crossSpectrumDatas.Length; ++i)
                                    {
                                        row += "," + crossSpectrumDatas[i].Real[j].ToString();
                                        row += "," + crossSpectrumDatas[i].Imaginary[j].ToString();
                                        row += "," + crossSpectrumDatas[i].GetAmplitude(j).ToString();
                                        row += "," + crossSpectrumDatas[i].GetPhase(j, true).ToString();
                                    }
                                    file.WriteLine(row);
                                }
                                file.Flush();
                                file.Close();
                                file = null;
                            }
                            // The FRF file is written whatever the flags say, because FRFs always
                            // exist in this mode.
                            file = new System.IO.StreamWriter(path + "\\Waveform Streaming Test - " + now3.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - FRFs.csv");
                            row = "Name";
                            for (int i = 0; i < frfDatas.Length; ++i)
                                row += "," + frfDatas[i].Name + ",,,";
                            file.WriteLine(row);
                            row = "Comment1";
                            for (int i = 0; i < frfDatas.Length; ++i)
                                row += "," + frfDatas[i].Comment1 + ",,,";
                            file.WriteLine(row);
                            row = "Comment2";
                            for (int i = 0; i < frfDatas.Length; ++i)
                                row += "," + frfDatas[i].Comment2 + ",,,";
                            file.WriteLine(row);
                            file.WriteLine();
                            row = "Frequency [Hz]";
                            for (int i = 0; i < frfDatas.Length; ++i)
                            {
                                respScaling = frfDatas[i].Comment2.Replace("FRF - [", "").Replace("]", "");
                                row += ",Real [" + respScaling + "]";
                                row += ",Imaginary [" + respScaling + "]";
                                row += ",Amplitude [" + respScaling + "]";
                                row += ",Phase [degrees]";
                            }
                            file.WriteLine(row);
                            for (int j = 0; j < frequencies.Count; ++j)
                            {
                                row = frequencies[j].ToString();
                                for (int i = 0; i < frfDatas.Length; ++i)
                                {
                                    row += "," + frfDatas[i].Real[j].ToString();
                                    row += "," + frfDatas[i].Imaginary[j].ToString();
                                    row += "," + frfDatas[i].GetAmplitude(j).ToString();
                                    row += "," + frfDatas[i].GetPhase(j, true).ToString();
                                }
                                file.WriteLine(row);
                            }
                            file.Flush();
                            file.Close();
                            file = null;
                            if (waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                // Coherence has one value column per pair. Its unit text is empty,
                                // so the header reads "Value []".
                                file = new System.IO.StreamWriter(path + "\\Waveform Streaming Test - " + now3.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Coherences.csv");
                                row = "Name";
                                for (int i = 0; i < coherenceDatas.Length; ++i)
                                    row += "," + coherenceDatas[i].Name;
                                file.WriteLine(row);
                                row = "Comment1";
                                for (int i = 0; i < coherenceDatas.Length; ++i)
                                    row += "," + coherenceDatas[i].Comment1;
                                file.WriteLine(row);
                                row = "Comment2";
                                for (int i = 0; i < coherenceDatas.Length; ++i)
                                    row += "," + coherenceDatas[i].Comment2;
                                file.WriteLine(row);
                                file.WriteLine();
                                row = "Frequency [Hz]";
                                for (int i = 0; i < coherenceDatas.Length; ++i)
                                {
                                    respScaling = coherenceDatas[i].Comment2.Replace("Coherence - [", "").Replace("]", "");
                                    row += ",Value [" + respScaling + "]";
                                }
                                file.WriteLine(row);
                                for (int j = 0; j < frequencies.Count; ++j)
                                {
                                    row = frequencies[j].ToString();
                                    for (int i = 0; i < coherenceDatas.Length; ++i)
                                        row += "," + coherenceDatas[i].Value[j].ToString();
                                    file.WriteLine(row);
                                }
                                file.Flush();
                                file.Close();
                                file = null;
                            }
                            break;
                        case ResultFileFormatTypes.MATLAB:
                            // MATLAB export writes one file per result type. Each file is created
                            // by its "frequency" call and then extended with one "data_" variable
                            // per result.
                            Export.MatlabBinaryArray(frequencies.ToArray(), "frequency", path + "\\Waveform Streaming Test - " + now3.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Spectra.mat", false);
                            for (int i = 0; i < autoSpectrums.Length; ++i)
                                Export.MatlabBinaryArray(autoSpectrums[i].Amplitude, "data_" + autoSpectrums[i].Name.Replace(" ", "_"), path + "\\Waveform Streaming Test - " + now3.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Spectra.mat", true);

                            if (waveformStreamingTestSettings.AnalysisFFTSettings.CalcCrossSpectrum)
                            {
                                // The cross-spectra file is written only when cross-spectra were
                                // computed, which keeps null entries from being read.
                                Export.MatlabBinaryArray(frequencies.ToArray(), "frequency", path + "\\Waveform Streaming Test - " + now3.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Cross-spectra.mat", false);
                                for (int i = 0; i < crossSpectrumDatas.Length; ++i)
                                {
                                    Vector<Complex> crossSpectrum = Vector<Complex>.Build.Dense(frequencies.Count);
                                    for (int j = 0; j < frequencies.Count; ++j)
                                        crossSpectrum[j] = new Complex(crossSpectrumDatas[i].Real[j], crossSpectrumDatas[i].Imaginary[j]);
                                    Export.MatlabBinaryArray(crossSpectrum, "data_" + crossSpectrumDatas[i].Name.Replace(" ", "_"), path + "\\Waveform Streaming Test - " + now3.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Cross-spectra.mat", true);
                                }
                            }

                            Export.MatlabBinaryArray(frequencies.ToArray(), "frequency", path + "\\Waveform Streaming Test - " + now3.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - FRFs.mat", false);
                            for (int i = 0; i < frfDatas.Length; ++i)
                            {
                                Vector<Complex> FRFs = Vector<Complex>.Build.Dense(frequencies.Count);
                                for (int j = 0; j < frequencies.Count; ++j)
                                    FRFs[j] = new Complex(frfDatas[i].Real[j], frfDatas[i].Imaginary[j]);
                                Export.MatlabBinaryArray(FRFs, "data_" + frfDatas[i].Name.Replace(" ", "_"), path + "\\Waveform Streaming Test - " + now3.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - FRFs.mat", true);
                            }

                            if (waveformStreamingTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                Export.MatlabBinaryArray(frequencies.ToArray(), "frequency", path + "\\Waveform Streaming Test - " + now3.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Coherences.mat", false);
                                for (int i = 0; i < coherenceDatas.Length; ++i)
                                    Export.MatlabBinaryArray(coherenceDatas[i].Value, "data_" + coherenceDatas[i].Name.Replace(" ", "_"), path + "\\Waveform Streaming Test - " + now3.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Coherences.mat", true);
                            }
                            break;
                        default:
                            break;
                    }
                    #endregion saving results
                    #endregion calculating and saving FRFs
                    break;
                case MeasurementModeTypes.CPBSynthesis:
                    #region calculating and saving synthesized CPBs
                    Console.WriteLine("Calculating Synthesized CPBs...");
                    // CPB synthesis takes its rate from the device and its AveragingTime from the
                    // merged file length, and the settings are saved before processing as in the
                    // other modes.
                    waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
                    waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.AveragingTime = (double)nsamples2 / waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.SamplingFrequency;

                    #region saving analysis settings
                    xmlSer = new XmlSerializer(typeof(WaveformStreamingTestSettings));
                    using (StreamWriter myStreamWriter = new StreamWriter(userAppDataPath + "\\Waveform Streaming Test Settings.xml", false))
                    {
                        xmlSer.Serialize(myStreamWriter, waveformStreamingTestSettings);
                    }
                    #endregion saving analysis settings

                    #region processing
                    // Blocks go through OnlineProcessing instead of Processing, with the same
                    // offset and de-interleave rules as the FFT modes.
                    waveformstreamingCPBSynthesisProcessing = new CPBSynthesisProcessing(waveformStreamingTestSettings.AnalysisCPBSynthesisSettings, activeChannels.Count);
                    waveformstreamingCPBSynthesisProcessing.ResultsUpdated += WaveformstreamingCPBSynthesisProcessing_ResultsUpdated;
                    inputMat = Matrix<double>.Build.Dense(waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.BlockSize, activeChannels.Count);
                    for (int i = 1; i <= waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.Averages; ++i)
                    {
                        int offset = Overlaping.Calculate_Offset(i, waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.BlockSize, waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.Overlap);
                        samples2 = new float[activeChannels.Count * waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.BlockSize];
                        wartemp.Position = 4 * activeChannels.Count * offset;
                        sampleProvider2.Read(samples2, 0, activeChannels.Count * waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.BlockSize);
                        for (int j = 0; j < activeChannels.Count * waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.BlockSize; ++j)
                        {
                            int ia = j % activeChannels.Count;
                            int il = j / activeChannels.Count;
                            inputMat[il, ia] = samples2[j];
                        }
                        waveformstreamingCPBSynthesisProcessing.OnlineProcessing(inputMat);
                    }
                    waveformstreamingCPBSynthesisProcessing.ResultsUpdated -= WaveformstreamingCPBSynthesisProcessing_ResultsUpdated;
                    wartemp.Close();
                    wartemp.Dispose();
                    wartemp = null;
                    frequencies = new List<double>();
                    // The axis comes from CPBFrequencyAxis, so the results are indexed per band,
                    // not per FFT bin.
                    for (int i = 0; i < waveformstreamingCPBSynthesisProcessing.CPBFrequencyAxis.Count; ++i)
                        frequencies.Add(waveformstreamingCPBSynthesisProcessing.CPBFrequencyAxis[i]);
                    // The weighting suffix is used in the labels and again in the CSV header,
                    // where it is stripped to recover units, so the two uses must stay in step.
                    string autoSpectrumName2 = "";
                    switch (waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.AcousticWeightingType)
                    {
                        case AcousticWeightingTypes.Linear:
                            autoSpectrumName2 = " - L";
                            break;
                        case AcousticWeightingTypes.A:
                            autoSpectrumName2 = " - A weighted";
                            break;
                        case AcousticWeightingTypes.B:
                            autoSpectrumName2 = " - B weighted";
                            break;
                        case AcousticWeightingTypes.C:
                            autoSpectrumName2 = " - C weighted";
                            break;
                        case AcousticWeightingTypes.D:
                            autoSpectrumName2 = " - D weighted";
                            break;
                        default:
                            break;
                    }
                    autoSpectrums = new AutoSpectrumData[activeChannels.Count];
                    iread = 0;
                    for (int i = 0; i < OutputChannels.Count; ++i)
                        if (OutputChannels[i].IsActive == true && OutputChannels[i].SignalType == GeneratorSignalType.WaveformStreaming)
                        {
                            autoSpectrums[iread] = new AutoSpectrumData(OutputChannels[i].Name, frequencies.ToArray());
                            autoSpectrums[iread].Comment1 = "Waveform Streaming Test";
                            // Output spectra are always labelled " - L" and never weighted,
                            // whatever weighting type is chosen.
                            autoSpectrums[iread].Comment2 = "CPB Synthesis Spectrum - Power [" + OutputChannels[i].SensitivityUnit.Replace("/V", "") + "^2] - L";
                            ++iread;
                        }
                    for (int i = 0; i < InputChannels.Count; ++i)
                        if (InputChannels[i].IsActive == true)
                        {
                            autoSpectrums[iread] = new AutoSpectrumData(InputChannels[i].Name, frequencies.ToArray());
                            autoSpectrums[iread].Comment1 = "Waveform Streaming Test";
                            // Only an input whose unit is exactly "Pa" after removing "mV/" gets
                            // the weighting suffix; every other input is labelled " - L".
                            if (InputChannels[i].SensitivityUnit.Replace("mV/", "") == "Pa")
                                autoSpectrums[iread].Comment2 = "CPB Synthesis Spectrum - Power [" + InputChannels[i].SensitivityUnit.Replace("mV/", "") + "^2]" + autoSpectrumName2;
                            else
                                autoSpectrums[iread].Comment2 = "CPB Synthesis Spectrum - Power [" + InputChannels[i].SensitivityUnit.Replace("mV/", "") + "^2] - L";
                            ++iread;
                        }

                    // With Linear weighting every column comes from ResCPBAutoSpectrum. Otherwise
                    // columns whose label contains "[Pa^2]" come from ResWeightedCPBAutoSpectrum
                    // and all others from the unweighted result.
                    if (waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.AcousticWeightingType == AcousticWeightingTypes.Linear)
                        for (int a = 0; a < activeChannels.Count; ++a)
                            autoSpectrums[a].Amplitude = waveformstreamingCPBSynthesisProcessing.ResCPBAutoSpectrum.Column(a).ToArray();
                    else
                        for (int a = 0; a < activeChannels.Count; ++a)
                            if (autoSpectrums[a].Comment2.Contains("[Pa^2]"))
                                autoSpectrums[a].Amplitude = waveformstreamingCPBSynthesisProcessing.ResWeightedCPBAutoSpectrum.Column(a).ToArray();
                            else
                                autoSpectrums[a].Amplitude = waveformstreamingCPBSynthesisProcessing.ResCPBAutoSpectrum.Column(a).ToArray();
                    #endregion processing

                    #region saving results
                    path = applicationSettings.DataFolder;
                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);
                    DateTime now4 = DateTime.Now;
                    switch (waveformStreamingTestSettings.ResultFileFormatType)
                    {
                        case ResultFileFormatTypes.XML:
                            xmlSer = new XmlSerializer(typeof(AutoSpectrumData[]));
                            using (StreamWriter myStreamWriter = new StreamWriter(path + "\\Waveform Streaming Test - " + now4.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Results.xml", false))
                            {
                                xmlSer.Serialize(myStreamWriter, autoSpectrums);
                            }
                            break;
                        case ResultFileFormatTypes.CSV:
                            string unit = "";
                            string row = "";
                            // The CSV layout is the same as in Spectra mode, with one amplitude
                            // column per channel.
                            var file = new System.IO.StreamWriter(path + "\\Waveform Streaming Test - " + now4.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - CPB Synthesis Spectra.csv");
                            row = "Name";
                            for (int i = 0; i < autoSpectrums.Length; ++i)
                                row += "," + autoSpectrums[i].Name;
                            file.WriteLine(row);
                            row = "Comment1";
                            for (int i = 0; i < autoSpectrums.Length; ++i)
                                row += "," + autoSpectrums[i].Comment1;
                            file.WriteLine(row);
                            row = "Comment2";
                            for (int i = 0; i < autoSpectrums.Length; ++i)
                                row += "," + autoSpectrums[i].Comment2;
                            file.WriteLine(row);
                            file.WriteLine();
                            row = "Frequency [Hz]";
                            for (int i = 0; i < autoSpectrums.Length; ++i)
                            {
                                // The unit is recovered by removing the prefix, then "] - L", then
                                // "]" plus the suffix. Example: "CPB Synthesis Spectrum - Power
                                // [Pa^2] - A weighted" becomes "Pa^2".
                                unit = autoSpectrums[i].Comment2.Replace("CPB Synthesis Spectrum - Power [", "").Replace("] - L", "").Replace("]" + autoSpectrumName2, "");
                                row += ",Amplitude [" + unit + "]";
                            }
                            file.WriteLine(row);
                            for (int j = 0; j < frequencies.Count; ++j)
                            {
                                row = frequencies[j].ToString();
                                for (int i = 0; i < autoSpectrums.Length; ++i)
                                    row += "," + autoSpectrums[i].Amplitude[j].ToString();
                                file.WriteLine(row);
                            }
                            file.Flush();
                            file.Close();
                            file = null;
                            break;
                        case ResultFileFormatTypes.MATLAB:
                            // The frequency vector goes first, then one "data_" variable per
                            // channel, as in the other modes.
                            Export.MatlabBinaryArray(frequencies.ToArray(), "frequency", path + "\\Waveform Streaming Test - " + now4.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - CPB Synthesis Spectra.mat", false);
                            for (int i = 0; i < autoSpectrums.Length; ++i)
                                Export.MatlabBinaryArray(autoSpectrums[i].Amplitude, "data_" + autoSpectrums[i].Name.Replace(" ", "_"), path + "\\Waveform Streaming Test - " + now4.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - CPB Synthesis Spectra.mat", true);
                            break;
                        default:
                            break;
                    }
                    #endregion saving results
                    #endregion calculating and saving  synthesized CPBs
                    break;
                case MeasurementModeTypes.CPB:
                    #region calculating and saving standardized CPBs
                    Console.WriteLine("Calculating Standardized CPBs...");
                    // Unlike the other modes, the rate comes from the CPB settings as stored
                    // rather than from the device.
                    waveformStreamingTestSettings.AnalysisCPBSettings.AveragingTime = (double)nsamples2 / waveformStreamingTestSettings.AnalysisCPBSettings.SamplingFrequency;

                    #region saving analysis settings
                    xmlSer = new XmlSerializer(typeof(WaveformStreamingTestSettings));
                    using (StreamWriter myStreamWriter = new StreamWriter(userAppDataPath + "\\Waveform Streaming Test Settings.xml", false))
                    {
                        xmlSer.Serialize(myStreamWriter, waveformStreamingTestSettings);
                    }
                    #endregion saving analysis settings

                    #region processing
                    // The processor is created before the settling check, so the check can read
                    // its per-band FiltersSettlingTime and FrequencyAxis.
                    waveformstreamingCPBProcessing = new CPBProcessing(waveformStreamingTestSettings.AnalysisCPBSettings, activeChannels.Count);
                    // When settling data must be skipped, the first band's settling time is
                    // compared with the test length. If it is longer, the code looks for the first
                    // band whose settling time plus 4096 frames fits, prints the low frequency
                    // that would work, frees the processor and returns without saving results.
                    if (waveformStreamingTestSettings.AnalysisCPBSettings.SkipFiltersSettlingData)
                        if (waveformstreamingCPBProcessing.FiltersSettlingTime[0] > waveformStreamingTestSettings.AnalysisCPBSettings.AveragingTime)
                        {
                            // 4096 frames is also the block length used below. At 48000 Hz it adds
                            // 0.0853 s, so a band that settles in 9.9 s fits a 10 s test.
                            int id = -1;
                            for (int i = 0; i < waveformstreamingCPBProcessing.FiltersSettlingTime.Length; ++i)
                                if (waveformstreamingCPBProcessing.FiltersSettlingTime[i] + (double)4096 / waveformStreamingTestSettings.AnalysisCPBSettings.SamplingFrequency <= waveformStreamingTestSettings.AnalysisCPBSettings.AveragingTime)
                                {
                                    id = i;
                                    break;
                                }
                            if (id == -1)
                            {
                                // id stays -1 when no band fits, and the message then suggests
                                // only a longer test or including the settling data.
                                Console.WriteLine("The test duration is too short to settle the nth octave band filters.");
                                Console.WriteLine("You should increase the test duration or include the filters settling data in the calculation.");
                            }
                            else
                            {
                                // The suggested low frequency is the centre of the first band that
                                // fits, read from FrequencyAxis[id].
                                Console.WriteLine("The test duration is too short to settle the first nth octave band filter.");
                                Console.WriteLine("You should increase the test duration, or increase the low frequency value to " + waveformstreamingCPBProcessing.FrequencyAxis[id].ToString() + " Hz or include the filters settling data in the calculation.");
                            }
                            Console.WriteLine("Operation canceled.");
                            Console.WriteLine();
                            // The processor is freed and the merged reader closed before the early
                            // return, so this path leaves no open file handle.
                            waveformstreamingCPBProcessing.Free();
                            wartemp.Close();
                            wartemp.Dispose();
                            wartemp = null;
                            return;
                        }
                    firstTime = true;
                    // The results and settling handlers are attached only for the block loop and
                    // removed right after it.
                    waveformstreamingCPBProcessing.ResultsUpdated += WaveformstreamingCPBProcessing_ResultsUpdated;
                    waveformstreamingCPBProcessing.WaitingSettling += WaveformstreamingCPBProcessing_WaitingSettling;
                    // The merged file is read sequentially in 4096-frame blocks from its start,
                    // without offsets or overlap, and frames past the last full block are not
                    // processed. Example: 100000 frames give 24 blocks and 1696 unread frames.
                    int length = 4096;
                    int fileslength = (int)(nsamples2 / length);
                    inputMat = Matrix<double>.Build.Dense(length, activeChannels.Count);
                    for (int i = 0; i < fileslength; ++i)
                    {
                        samples2 = new float[activeChannels.Count * length];
                        // Each Read continues where the previous one stopped, so the blocks are
                        // consecutive.
                        sampleProvider2.Read(samples2, 0, activeChannels.Count * length);
                        for (int j = 0; j < activeChannels.Count * length; ++j)
                        {
                            int ia = j % activeChannels.Count;
                            int il = j / activeChannels.Count;
                            inputMat[il, ia] = samples2[j];
                        }
                        // Weighting works on a clone, so inputMat keeps the raw samples. Only
                        // input columns whose unit contains "Pa" are weighted, and i == 0 is true
                        // only for the first block.
                        Matrix<double> A = inputMat.Clone();
                        switch (waveformStreamingTestSettings.AnalysisCPBSettings.AcousticWeightingType)
                        {
                            case AcousticWeightingTypes.Linear:
                                break;
                            case AcousticWeightingTypes.A:
                                // Weighting starts after the output columns, because outputs come
                                // first in each frame. a - activeOutputs.Count is used as the
                                // index into activeInputs.
                                for (int a = activeOutputs.Count; a < activeChannels.Count; ++a)
                                {
                                    // activeInputs.ElementAt gives the 1-based input number as
                                    // Key, hence the -1 when indexing InputChannels.
                                    if (InputChannels[activeInputs.ElementAt(a - activeOutputs.Count).Key - 1].SensitivityUnit.Contains("Pa"))
                                    {
                                        Vector<double> vecA = AcousticWeigthing.AWeighting(A.Column(a), i == 0, waveformStreamingTestSettings.AnalysisCPBSettings.SamplingFrequency);
                                        A.SetColumn(a, vecA);
                                    }
                                }
                                break;
                            case AcousticWeightingTypes.B:
                                for (int a = activeOutputs.Count; a < activeChannels.Count; ++a)
                                {
                                    if (InputChannels[activeInputs.ElementAt(a - activeOutputs.Count).Key - 1].SensitivityUnit.Contains("Pa"))
                                    {
                                        Vector<double> vecA = AcousticWeigthing.BWeighting(A.Column(a), i == 0, waveformStreamingTestSettings.AnalysisCPBSettings.SamplingFrequency);
                                        A.SetColumn(a, vecA);
                                    }
                                }
                                break;
                            case AcousticWeightingTypes.C:
                                for (int a = activeOutputs.Count; a < activeChannels.Count; ++a)
                                {
                                    if (InputChannels[activeInputs.ElementAt(a - activeOutputs.Count).Key - 1].SensitivityUnit.Contains("Pa"))
                                    {
                                        Vector<double> vecA = AcousticWeigthing.CWeighting(A.Column(a), i == 0, waveformStreamingTestSettings.AnalysisCPBSettings.SamplingFrequency);
                                        A.SetColumn(a, vecA);
                                    }
                                }
                                break;
                            case AcousticWeightingTypes.D:
                                for (int a = activeOutputs.Count; a < activeChannels.Count; ++a)
                                {
                                    if (InputChannels[activeInputs.ElementAt(a - activeOutputs.Count).Key - 1].SensitivityUnit.Contains("Pa"))
                                    {
                                        Vector<double> vecA = AcousticWeigthing.DWeighting(A.Column(a), i == 0, waveformStreamingTestSettings.AnalysisCPBSettings.SamplingFrequency);
                                        A.SetColumn(a, vecA);
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                        // Processing receives the weighted clone, so the standardized CPB result
                        // already includes the weighting.
                        waveformstreamingCPBProcessing.Processing(A);
                    }
                    waveformstreamingCPBProcessing.WaitingSettling -= WaveformstreamingCPBProcessing_WaitingSettling;
                    waveformstreamingCPBProcessing.ResultsUpdated -= WaveformstreamingCPBProcessing_ResultsUpdated;
                    firstTime = true;
                    // The weighting functions are called on the AcousticWeigthing type itself, and
                    // the filter of the selected type is disposed after the last block; Linear has
                    // nothing to dispose.
                    switch (waveformStreamingTestSettings.AnalysisCPBSettings.AcousticWeightingType)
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
                        default:
                            break;
                    }
                    waveformstreamingCPBProcessing.Free();
                    wartemp.Close();
                    wartemp.Dispose();
                    wartemp = null;
                    frequencies = new List<double>();
                    // The band centres from FrequencyAxis become the result axis for every
                    // channel.
                    for (int i = 0; i < waveformstreamingCPBProcessing.FrequencyAxis.Count; ++i)
                        frequencies.Add(waveformstreamingCPBProcessing.FrequencyAxis[i]);
                    autoSpectrumName2 = "";
                    switch (waveformStreamingTestSettings.AnalysisCPBSettings.AcousticWeightingType)
                    {
                        case AcousticWeightingTypes.Linear:
                            autoSpectrumName2 = " - L";
                            break;
                        case AcousticWeightingTypes.A:
                            autoSpectrumName2 = " - A weighted";
                            break;
                        case AcousticWeightingTypes.B:
                            autoSpectrumName2 = " - B weighted";
                            break;
                        case AcousticWeightingTypes.C:
                            autoSpectrumName2 = " - C weighted";
                            break;
                        case AcousticWeightingTypes.D:
                            autoSpectrumName2 = " - D weighted";
                            break;
                        default:
                            break;
                    }
                    // Labels follow the synthesis rules: outputs get " - L", inputs in "Pa" get
                    // the weighting suffix. Every column is taken from ResponseCPBSpectrum, since
                    // the weighting was applied to the samples before processing.
                    AutoSpectrumData[] cpbdatas = new AutoSpectrumData[activeChannels.Count];
                    iread = 0;
                    for (int i = 0; i < OutputChannels.Count; ++i)
                        if (OutputChannels[i].IsActive == true && OutputChannels[i].SignalType == GeneratorSignalType.WaveformStreaming)
                        {
                            cpbdatas[iread] = new AutoSpectrumData(OutputChannels[i].Name, frequencies.ToArray());
                            cpbdatas[iread].Comment1 = "Waveform Streaming Test";
                            // Output labels keep " - L" because output columns were never weighted
                            // in the block loop.
                            cpbdatas[iread].Comment2 = "CPB Standardized Spectrum - Power [" + OutputChannels[i].SensitivityUnit.Replace("/V", "") + "^2] - L";
                            ++iread;
                        }
                    for (int i = 0; i < InputChannels.Count; ++i)
                        if (InputChannels[i].IsActive == true)
                        {
                            cpbdatas[iread] = new AutoSpectrumData(InputChannels[i].Name, frequencies.ToArray());
                            cpbdatas[iread].Comment1 = "Waveform Streaming Test";
                            // The exact "Pa" test here is stricter than the Contains("Pa") test
                            // that chose the weighted columns, so the two tests agree only for
                            // units that reduce to exactly "Pa".
                            if (InputChannels[i].SensitivityUnit.Replace("mV/", "") == "Pa")
                                cpbdatas[iread].Comment2 = "CPB Standardized Spectrum - Power [" + InputChannels[i].SensitivityUnit.Replace("mV/", "") + "^2]" + autoSpectrumName2;
                            else
                                cpbdatas[iread].Comment2 = "CPB Standardized Spectrum - Power [" + InputChannels[i].SensitivityUnit.Replace("mV/", "") + "^2] - L";
                            ++iread;
                        }
                    for (int a = 0; a < activeChannels.Count; ++a)
                        cpbdatas[a].Amplitude = waveformstreamingCPBProcessing.ResponseCPBSpectrum.Column(a).ToArray();
                    #endregion processing

                    #region saving results
                    path = applicationSettings.DataFolder;
                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);
                    DateTime now5 = DateTime.Now;
                    switch (waveformStreamingTestSettings.ResultFileFormatType)
                    {
                        case ResultFileFormatTypes.XML:
                            xmlSer = new XmlSerializer(typeof(AutoSpectrumData[]));
                            // XML output serializes the CPB spectra array into one Results file.
                            using (StreamWriter myStreamWriter = new StreamWriter(path + "\\Waveform Streaming Test - " + now5.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - Results.xml", false))
                            {
                                xmlSer.Serialize(myStreamWriter, cpbdatas);
                            }
                            break;
                        case ResultFileFormatTypes.CSV:
                            string unit = "";
                            string row = "";
                            var file = new System.IO.StreamWriter(path + "\\Waveform Streaming Test - " + now5.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - CPB Standardized Spectra.csv");
                            row = "Name";
                            for (int i = 0; i < cpbdatas.Length; ++i)
                                row += "," + cpbdatas[i].Name;
                            file.WriteLine(row);
                            row = "Comment1";
                            for (int i = 0; i < cpbdatas.Length; ++i)
                                row += "," + cpbdatas[i].Comment1;
                            file.WriteLine(row);
                            row = "Comment2";
                            for (int i = 0; i < cpbdatas.Length; ++i)
                                row += "," + cpbdatas[i].Comment2;
                            file.WriteLine(row);
                            file.WriteLine();
                            row = "Frequency [Hz]";
                            for (int i = 0; i < cpbdatas.Length; ++i)
                            {
                                // Unit recovery works as for synthesized CPBs: "CPB Standardized
                                // Spectrum - Power [Pa^2] - C weighted" becomes "Pa^2".
                                unit = cpbdatas[i].Comment2.Replace("CPB Standardized Spectrum - Power [", "").Replace("] - L", "").Replace("]" + autoSpectrumName2, "");
                                row += ",Amplitude [" + unit + "]";
                            }
                            file.WriteLine(row);
                            for (int j = 0; j < frequencies.Count; ++j)
                            {
                                row = frequencies[j].ToString();
                                for (int i = 0; i < cpbdatas.Length; ++i)
                                    row += "," + cpbdatas[i].Amplitude[j].ToString();
                                file.WriteLine(row);
                            }
                            file.Flush();
                            file.Close();
                            file = null;
                            break;
                        case ResultFileFormatTypes.MATLAB:
                            // One .mat file holds the band frequencies followed by one "data_"
                            // variable per channel.
                            Export.MatlabBinaryArray(frequencies.ToArray(), "frequency", path + "\\Waveform Streaming Test - " + now5.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - CPB Standardized Spectra.mat", false);
                            for (int i = 0; i < cpbdatas.Length; ++i)
                                Export.MatlabBinaryArray(cpbdatas[i].Amplitude, "data_" + cpbdatas[i].Name.Replace(" ", "_"), path + "\\Waveform Streaming Test - " + now5.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + waveformStreamingTestSettings.Filename + " - CPB Standardized Spectra.mat", true);
                            break;
                        default:
                            break;
                    }
                    #endregion saving results
                    #endregion calculating and saving standardized CPBs
                    break;
                default:
                    break;
            }
            #endregion calculating and saving results
            // A final blank console line follows the results of every mode that reaches the end.
            Console.WriteLine();
        }
        #endregion Continuous Recording Test
    }
}
