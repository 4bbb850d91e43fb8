/*
 * Records multichannel input from an ASIO device to a file for a set time, and also provides a
 * loop that converts one selected input channel for output equalization. TimeDataRecording sets up
 * shared static state (trigger settings, sample arrays, a circular buffer), starts
 * processTimeDataRecordingData on a worker thread, and starts the device, whose AudioAvailable
 * handler is subscribed here. The worker drains the buffer, scales samples, waits for the trigger
 * if one is set, and writes the active channels to a temporary float WAV. When the time is up, the
 * method stops the thread and the device, trims the input latency from the file, converts it to
 * WAV, HDF5 or MATLAB, and saves the channel setup as XML.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Hdf5DotNetTools;
using HDF.PInvoke;
using MathNet.Numerics;
using MathNet.Numerics.Integration;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.OdeSolvers;
using NAudio.Wave;

namespace PriraTo
{
    internal partial class Program
    {
        #region Private Methods

        #region OUTCHANNELEQUALIZATION

        /// <summary>
        /// Runs until processDataThreadRunning is cleared. Each dequeued buffer is scaled only for
        /// the selected input channel. Both indices are 1-based, so they are reduced by one before
        /// indexing InputChannels.
        /// </summary>
        private static void processOutputChannelEqualizationData(int selectedinchanidx, int selectedouchanidx)
        {
            while (processDataThreadRunning)
            {
                // The loop polls and does not block, so while the buffer stays empty it spins on
                // this check.
                if (circularBufferIn.Count != 0)
                {
                    dataIn = circularBufferIn.Dequeue();

                    // Splits the range 0..BufferSize into chunks so that Parallel.ForEach can
                    // scale separate sample ranges on separate threads. Each index n is written by
                    // exactly one chunk, so the chunks never share an element.
                    var rangepartitioner = Partitioner.Create(0, deviceCapabilities.BufferSize);

                    Parallel.ForEach(rangepartitioner, (range, loopState) =>
                    {
                        for (int n = range.Item1; n < range.Item2; n++)
                        {
                            // Scales a raw sample to the channel's unit: sample * VMax /
                            // (Sensitivity / 1000). For example, 0.5 * 10 / (50 / 1000) = 100. The
                            // sample index n is used directly, so dataIn is read as one value per
                            // frame here.
                            timeSignalIn[n, 0] = dataIn[n] * InputChannels[selectedinchanidx - 1].VMax / (InputChannels[selectedinchanidx - 1].Sensitivity / 1000);
                            timeSignalInFloat[n] = Convert.ToSingle(timeSignalIn[n, 0]);
                        }
                    });

                    // Samples are written only while recording is set. The float copy is refreshed
                    // for every buffer either way.
                    if (recording)
                    {
                        _writerIn.WriteSamples(timeSignalInFloat, 0, timeSignalInFloat.Length);
                    }
                }
            }
        }

        #endregion OUTCHANNELEQUALIZATION

        #region TimeDataRecording

        /// <summary>
        /// Blocks the calling thread for the whole recording and for the later conversion. The
        /// worker thread and the device callback share the static fields set here, so those fields
        /// must be assigned before the thread and the device start.
        /// </summary>
        private static void TimeDataRecording(TimeDataRecordingSettings timeDataRecordingSettings)
        {
            // Free run counts as already triggered, so the worker writes from the first buffer.
            // Any other trigger type makes the worker search each buffer for the trigger level
            // first.
            if (timeDataRecordingSettings.TriggerType == TriggerTypes.FreeRun)
            {
                triggered = true;
            }
            else
            {
                triggered = false;
            }

            // TriggerChannel is 1-based in the settings, and the worker compares against a 0-based
            // channel index.
            triggerchan = timeDataRecordingSettings.TriggerChannel - 1;
            triggerlevel = timeDataRecordingSettings.TriggerLevel;

            processDataThread = new Thread(() => processTimeDataRecordingData());
            // One row per frame and one column per input channel, including inactive channels,
            // because the worker scales every channel before it filters.
            timeSignalIn = new double[deviceCapabilities.BufferSize, InputChannels.Count];
            // Holds one buffer of interleaved samples for the active channels only. This matches
            // the channel count of the WAV format created below.
            timeSignalInFloat = new float[activeInputs.Count * deviceCapabilities.BufferSize];
            circularBufferIn = new CircularBuffer<float[]>(1000);

            // The running flag is set before Start so that the worker's while loop does not exit
            // straight away.
            processDataThreadRunning = true;
            processDataThread.Start();

            asioOut = new AsioOut(SelectedDevice)
            {
                InputChannelOffset = 0
            };

            WaveFormat recordingFormatIn;
            var pathToRecordFile = "";
            var strFile = "";

            switch (timeDataRecordingSettings.RecordingFileFormatType)
            {
                case RecordingFileFormatTypes.WAV:
                    pathToRecordFile = applicationSettings.DataFolder;

                    if (!Directory.Exists(pathToRecordFile)) Directory.CreateDirectory(pathToRecordFile);

                    // Picks the next free number above the highest existing "<name>_<n>.wav". With
                    // meas_0.wav and meas_3.wav present, the result is meas_4.wav. A suffix that
                    // fails to parse gives 0, so it still raises the index to at least 1.
                    if (timeDataRecordingSettings.AutoIncrementFilename)
                    {
                        var newfilenameidx = 0;
                        foreach (var file in Directory.EnumerateFiles(pathToRecordFile, timeDataRecordingSettings.Filename + "_*.wav", SearchOption.TopDirectoryOnly))
                        {
                            // Splits the full path on underscores and keeps only the last part. An
                            // underscore elsewhere in the folder or file name therefore does not
                            // change the parsed number.
                            var fileParts = file.Split(new[] { "_" }, StringSplitOptions.None);
                            var fileNameNo = fileParts[fileParts.GetLength(0) - 1].Replace(".wav", "");
                            Int32.TryParse(fileNameNo, out var tst);
                            if (tst >= newfilenameidx)
                            {
                                newfilenameidx = (tst + 1);
                            }
                        }
                        strFile = pathToRecordFile + "\\" + timeDataRecordingSettings.Filename + "_" + newfilenameidx.ToString() + ".wav";
                    }
                    else
                    {
                        strFile = pathToRecordFile + "\\" + timeDataRecordingSettings.Filename + ".wav";
                    }

                    // All formats first record to a "_temp.wav" file. The final file name comes
                    // from this one once conversion is done.
                    strFile = strFile.Replace(".wav", "_temp.wav");
                    break;

                case RecordingFileFormatTypes.HDF5:
                    pathToRecordFile = applicationSettings.DataFolder;

                    if (!Directory.Exists(pathToRecordFile)) Directory.CreateDirectory(pathToRecordFile);

                    if (timeDataRecordingSettings.AutoIncrementFilename)
                    {
                        var newfilenameidx = 0;
                        foreach (var file in Directory.EnumerateFiles(pathToRecordFile, timeDataRecordingSettings.Filename + "_*.h5", SearchOption.TopDirectoryOnly))
                        {
                            var fileParts = file.Split(new[] { "_" }, StringSplitOptions.None);
                            var fileNameNo = fileParts[fileParts.GetLength(0) - 1].Replace(".h5", "");
                            Int32.TryParse(fileNameNo, out var tst);
                            if (tst >= newfilenameidx)
                            {
                                newfilenameidx = (tst + 1);
                            }
                        }
                        strFile = pathToRecordFile + "\\" + timeDataRecordingSettings.Filename + "_" + newfilenameidx.ToString() + ".h5";
                    }
                    else
                    {
                        strFile = pathToRecordFile + "\\" + timeDataRecordingSettings.Filename + ".h5";
                    }
                    // The HDF5 branch records to a temporary WAV too. The ".h5" file is written
                    // from that WAV after recording ends.
                    strFile = strFile.Replace(".h5", "_temp.wav");
                    break;


                case RecordingFileFormatTypes.MATLAB:
                    pathToRecordFile = applicationSettings.DataFolder;

                    if (!Directory.Exists(pathToRecordFile)) Directory.CreateDirectory(pathToRecordFile);

                    if (timeDataRecordingSettings.AutoIncrementFilename)
                    {
                        var newfilenameidx = 0;
                        foreach (var file in Directory.EnumerateFiles(pathToRecordFile, timeDataRecordingSettings.Filename + "_*.mat", SearchOption.TopDirectoryOnly))
                        {
                            var fileParts = file.Split(new[] { "_" }, StringSplitOptions.None);
                            var fileNameNo = fileParts[fileParts.GetLength(0) - 1].Replace(".mat", "");
                            Int32.TryParse(fileNameNo, out var tst);
                            if (tst >= newfilenameidx)
                            {
                                newfilenameidx = (tst + 1);
                            }
                        }
                        strFile = pathToRecordFile + "\\" + timeDataRecordingSettings.Filename + "_" + newfilenameidx.ToString() + ".mat";
                    }
                    else
                    {
                        strFile = pathToRecordFile + "\\" + timeDataRecordingSettings.Filename + ".mat";
                    }
                    // The MATLAB branch likewise records to a temporary WAV and later converts it
                    // to ".mat".
                    strFile = strFile.Replace(".mat", "_temp.wav");
                    break;
            }

            
            // The file holds 32-bit float samples with one channel per active input, at the device
            // sample rate.
            recordingFormatIn = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);
            recordingWriterIn = new WaveFileWriter(strFile, recordingFormatIn);

            // Opens the device for input only, with no playback source, and captures every input
            // channel. The worker later drops the inactive ones.
            asioOut.InitRecordAndPlayback(null, InputChannels.Count, (int)deviceCapabilities.SampleRate);
            interleavedSamplesIn = new float[InputChannels.Count * deviceCapabilities.BufferSize];
            var stopWatch = new Stopwatch();

            asioOut.AudioAvailable += AsioOut_AudioAvailable;
            asioOut.Play();

            // Busy-waits until the worker sets triggered when the trigger channel crosses the
            // level. In free run the flag is already true, so this loop ends at once.
            do
            {
                Console.Write("\r" + "Waiting for trigger...");
            }
            while (!triggered);

            // Time is counted from the trigger, not from the device start, so RecordingTime covers
            // only post-trigger data.
            stopWatch.Start();
            do
            {
                Console.Write("\r" + "Time elapsed: " + stopWatch.Elapsed.TotalSeconds.ToString("0.00") + " s");
            } while (stopWatch.Elapsed.TotalSeconds < timeDataRecordingSettings.RecordingTime);
            Console.WriteLine();

            // Clearing the flag lets the worker leave its loop. The sleep gives it time to finish
            // its last write before Abort. The thread must stop before recordingWriterIn is closed
            // below, because the thread writes to it.
            processDataThreadRunning = false;
            Thread.Sleep(1000);
            processDataThread.Abort();

            if (asioOut != null)
            {
                if (asioOut.PlaybackState != PlaybackState.Stopped)
                {
                    stopWatch.Stop();
                    asioOut.Stop();
                }
                // The handler is detached before Dispose so that no more buffers are delivered to
                // it.
                asioOut.AudioAvailable -= AsioOut_AudioAvailable;
                asioOut.Dispose();
                asioOut = null;
            }
            recordingWriterIn.Close();
            recordingWriterIn.Dispose();
            recordingWriterIn = null;

            // REMOVING INPUT LATENCY TO RECORDED TIME DATA...

            Console.WriteLine("Removing input latency (device characteristics) from inputs...");
            // Rewrites the temporary file without its first InputLatency frames. This removes the
            // device's input delay from the recorded data.
            var fileIn2 = new WaveFileReader(strFile);
            var fileInSamples2 = fileIn2.ToSampleProvider();

            // Position is in bytes. Each frame is 4 bytes per float times the number of active
            // channels. With 2 active inputs and a latency of 100, this skips 800 bytes.
            fileIn2.Position = 4 * activeInputs.Count * deviceCapabilities.InputLatency;

            recordingFormatIn = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);
            var recordingWriter2In = new WaveFileWriter(strFile.Replace("_temp.wav", "_temp2.wav"), recordingFormatIn);

            // SampleCount counts frames, so the latency is subtracted in frames. Each pass of the
            // loop then reads and writes one frame.
            var nsamples2 = (int)fileIn2.SampleCount - deviceCapabilities.InputLatency;
            var samples2 = new float[activeInputs.Count];

            for (int n = 0; n < nsamples2; n++)
            {
                fileInSamples2.Read(samples2, 0, activeInputs.Count);
                for (int i = 0; i < activeInputs.Count; i++)
                {
                    recordingWriter2In.WriteSample(samples2[i]);
                }
            }
            recordingWriter2In.Close();
            recordingWriter2In.Dispose();
            recordingWriter2In = null;
            fileIn2.Close();
            fileIn2.Dispose();
            fileIn2 = null;


            // Replaces the temporary file with the trimmed copy, so the later steps keep using the
            // "_temp.wav" path.
            File.Delete(strFile);
            File.Copy(strFile.Replace("_temp.wav", "_temp2.wav"), strFile, true);
            File.Delete(strFile.Replace("_temp.wav", "_temp2.wav"));

            // CONTINUE ACCORDING TO CHOSEN FILE FORMAT...

            if (timeDataRecordingSettings.RecordingFileFormatType == RecordingFileFormatTypes.WAV)
            {
                //Copy & Delete temp file...
                File.Copy(strFile, strFile.Replace("_temp.wav", ".wav"), true);
                // For WAV output the trimmed temp file simply becomes the final ".wav" file.
                File.Delete(strFile);
                strFile = strFile.Replace("_temp.wav", ".wav");
            }

            if (timeDataRecordingSettings.RecordingFileFormatType == RecordingFileFormatTypes.HDF5)
            {
                var fileIn = new WaveFileReader(strFile);
                nsamples2 = (int)fileIn.SampleCount;
                var fileInSamples = fileIn.ToSampleProvider();

                // Reads the whole trimmed file into memory as a frames × active-channels matrix,
                // so each channel can be written as one column.
                var timedata = Matrix<float>.Build.Dense(nsamples2, activeInputs.Count);
                samples2 = new float[activeInputs.Count];
                for (int n = 0; n < nsamples2; n++)
                {
                    fileInSamples.Read(samples2, 0, activeInputs.Count);
                    for (int i = 0; i < activeInputs.Count; i++)
                    {
                        timedata[n, i] = samples2[i];
                    }
                }

                H5.open();
                // ACC_TRUNC overwrites any existing ".h5" file with the same name.
                h5fileId = H5F.create(strFile.Replace("_temp.wav", ".h5"), H5F.ACC_TRUNC);

                // create group...
                h5datagroupId = H5G.create(h5fileId, "time_data", 0);

                // write attribute...
                Hdf5.WriteAttribute<double>(h5datagroupId, "sampling_frequency", deviceCapabilities.SampleRate);

                // data...
                rank = 1;
                // Each channel gets a fixed 1-D dataspace of nsamples2 values. The chunk size
                // equals the full length, so each dataset is one chunk.
                currentDims = new ulong[rank];
                maxDims = new ulong[rank];
                currentDims[0] = (ulong)nsamples2;
                maxDims[0] = currentDims[0];
                h5spaceId = H5S.create_simple(rank, currentDims, maxDims);

                h5propId = H5P.create(H5P.DATASET_CREATE);
                int status = H5P.set_chunk(h5propId, rank, currentDims);

                // k counts active channels only. This gives datasets input_1, input_2 and so on in
                // channel order, and k selects the matching matrix column because the WAV holds
                // only the active channels in that order.
                int k = 0;

                for (int i = 0; i < InputChannels.Count; i++)
                {
                    if (InputChannels[i].IsActive)
                    {
                        h5datasetId = H5D.create(h5datagroupId, "input_" + (k + 1).ToString(), H5T.NATIVE_FLOAT, h5spaceId, H5P.DEFAULT, h5propId);

                        // The column array is pinned so its address stays fixed while the native
                        // H5D.write reads from it. It is freed right after the write.
                        var dataHandle = GCHandle.Alloc(timedata.Column(k).ToArray(), GCHandleType.Pinned);
                        status = H5D.write(h5datasetId, H5T.NATIVE_FLOAT, H5S.ALL, H5S.ALL, H5P.DEFAULT, dataHandle.AddrOfPinnedObject());
                        dataHandle.Free();

                        // The channel metadata is attached as attributes of the "input_k" dataset
                        // inside the time_data group.
                        Hdf5.WriteAttribute<string>(h5datagroupId, "input_name", InputChannels[i].Name, "input_" + (k + 1).ToString());
                        Hdf5.WriteAttribute<double>(h5datagroupId, "sensitivity", InputChannels[i].Sensitivity, "input_" + (k + 1).ToString());
                        Hdf5.WriteAttribute<string>(h5datagroupId, "sensitivity_unit", InputChannels[i].SensitivityUnit, "input_" + (k + 1).ToString());
                        Hdf5.WriteAttribute<string>(h5datagroupId, "calibration_date", InputChannels[i].CalibrationDate.ToString(), "input_" + (k + 1).ToString());
                        Hdf5.WriteAttribute<double>(h5datagroupId, "dB_ref", InputChannels[i].dBRef, "input_" + (k + 1).ToString());

                        H5D.close(h5datasetId);

                        k++;
                    }
                }

                // The group and file are closed before H5.close shuts down the library.
                H5G.close(h5datagroupId);
                H5F.close(h5fileId);

                H5.close();

                fileIn.Close();
                fileIn.Dispose();
                fileIn = null;
                // The temporary WAV is deleted only after the reader is disposed. From here on,
                // strFile names the final ".h5" file, which the XML name below is built from.
                File.Delete(strFile);
                strFile = strFile.Replace("_temp.wav", ".h5");
            }

            if (timeDataRecordingSettings.RecordingFileFormatType == RecordingFileFormatTypes.MATLAB)
            {
                var fileIn = new WaveFileReader(strFile);
                nsamples2 = (int)fileIn.SampleCount;
                var fileInSamples = fileIn.ToSampleProvider();

                var timedata = Matrix<float>.Build.Dense(nsamples2, activeInputs.Count);
                samples2 = new float[activeInputs.Count];
                for (int n = 0; n < nsamples2; n++)
                {
                    fileInSamples.Read(samples2, 0, activeInputs.Count);
                    for (int i = 0; i < activeInputs.Count; i++)
                    {
                        timedata[n, i] = samples2[i];
                    }
                }

                var fi = new FileInfo(strFile);
                // The MATLAB variable is named after the file without "_temp.wav". The matrix is
                // written to the ".mat" path next to it.
                Export.MatlabBinaryMatrix(timedata, fi.Name.Replace("_temp.wav", ""), strFile.Replace("_temp.wav", ".mat"), false);

                fileIn.Close();
                fileIn.Dispose();
                fileIn = null;
                File.Delete(strFile);
                strFile = strFile.Replace("_temp.wav", ".mat");
            }

            // Saves the full channel list, active and inactive, next to the data, for example
            // "meas_4.wav - Input Channels Setup.xml".
            var SerializerObj = new XmlSerializer(typeof(List<InputChannel>));
            using (StreamWriter WritingFileStream = new StreamWriter(strFile + " - Input Channels Setup.xml", false))
            {
                SerializerObj.Serialize(WritingFileStream, InputChannels);
            }
        }

        /// <summary>
        /// Worker loop that converts interleaved raw buffers into scaled float frames for the
        /// active channels and writes them to recordingWriterIn. Before the trigger fires, it
        /// writes only from the trigger frame onward in that buffer and drops earlier buffers
        /// entirely.
        /// </summary>
        private static void processTimeDataRecordingData()
        {
            int chsideal;

            while (processDataThreadRunning)
            {
                if (circularBufferIn.Count != 0)
                {
                    dataIn = circularBufferIn.Dequeue();
                    // chsideal is the write index into the active-only output. It is reset for
                    // each buffer so that each buffer fills its output from the start.
                    chsideal = 0;

                    if (triggered)
                    {
                        for (int i = 0; i < InputChannels.Count * deviceCapabilities.BufferSize; i++)
                        {
                            // The raw buffer is interleaved by channel. Index i maps to channel i
                            // % count and frame i / count, so with 4 channels, i = 9 is channel 1
                            // of frame 2.
                            var ch = i % InputChannels.Count;
                            var m = i / InputChannels.Count;

                            timeSignalIn[m, ch] = dataIn[i] * InputChannels[ch].VMax / (InputChannels[ch].Sensitivity / 1000);
                            if (InputChannels[ch].IsActive)
                            {
                                timeSignalInFloat[chsideal] = Convert.ToSingle(timeSignalIn[m, ch]);
                                chsideal++;
                            }
                        }
                        recordingWriterIn.WriteSamples(timeSignalInFloat, 0, timeSignalInFloat.Length);
                    }
                    else
                    {
                        // Searches frame by frame for the first sample of the trigger channel
                        // whose scaled magnitude reaches triggerlevel. The check uses the absolute
                        // value, so negative peaks trigger too.
                        var start = 0;
                        var m0 = 0;

                        for (int i = 0; i < InputChannels.Count * deviceCapabilities.BufferSize; i++)
                        {
                            var ch = i % InputChannels.Count;
                            var m = i / InputChannels.Count;

                            if (ch == triggerchan)
                            {
                                var tst = dataIn[i] * InputChannels[ch].VMax / (InputChannels[ch].Sensitivity / 1000);
                                if (Math.Abs(tst) >= triggerlevel)
                                {
                                    // start points to the first sample of the trigger frame, not
                                    // to the trigger channel's own sample. This keeps the written
                                    // data aligned to whole frames.
                                    start = m * InputChannels.Count;
                                    m0 = m;
                                    triggered = true;
                                    break;
                                }
                            }
                        }

                        if (triggered)
                        {
                            // Buffers sized for the frames from the trigger to the end. With
                            // BufferSize 256 and a trigger at frame 10, 246 frames are written.
                            var timeSignalInTriggered = new double[deviceCapabilities.BufferSize - m0, InputChannels.Count];
                            var timeSignalInFloatTriggered = new float[activeInputs.Count * (deviceCapabilities.BufferSize - m0)];

                            for (int i = start; i < InputChannels.Count * deviceCapabilities.BufferSize; i++)
                            {
                                var ch = (i - start) % InputChannels.Count;
                                var m = (i - start) / InputChannels.Count;

                                timeSignalInTriggered[m, ch] = dataIn[i] * InputChannels[ch].VMax / (InputChannels[ch].Sensitivity / 1000);
                                if (InputChannels[ch].IsActive)
                                {
                                    timeSignalInFloatTriggered[chsideal] = Convert.ToSingle(timeSignalInTriggered[m, ch]);
                                    chsideal++;
                                }
                            }
                            // Only the post-trigger part of this buffer is written. Later buffers
                            // take the triggered branch and are written in full.
                            recordingWriterIn.WriteSamples(timeSignalInFloatTriggered, 0, timeSignalInFloatTriggered.Length);
                        }
                    }
                }
            }
        }

        #endregion TimeDataRecording

        #endregion Private Methods
    }
}
