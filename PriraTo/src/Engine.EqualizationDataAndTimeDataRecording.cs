/*
 * Records input channels from an ASIO device into a WAV, HDF5 or MATLAB file, and converts a
 * single input channel's live data for display and optional writing. TimeDataRecording is the
 * controller: it sets the trigger state, starts processTimeDataRecordingData on its own thread,
 * opens the device, and waits for the trigger and the recording time. The worker thread drains
 * circularBufferIn, scales each raw sample by the channel's VMax and Sensitivity, and writes the
 * active channels to a temporary float WAV. The two threads share triggered, recdata,
 * timeSignalIn, timeSignalInFloat, recordingWriterIn and processDataThreadRunning. Once recording
 * stops, the temporary WAV is shortened by the device's input latency, converted to the chosen
 * format, and an XML file describing the channel setup is written next to it.
 */
using Hdf5DotNetTools;
using HDF.PInvoke;
using MathNet.Numerics.LinearAlgebra;
using NAudio.Wave;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace PriraTo
{
    public partial class Engine
    {
        /// <summary>
        /// Polls circularBufferIn for as long as processDataThreadRunning is true. Each dequeued
        /// buffer is read as BufferSize samples of one channel, not as interleaved frames.
        /// selectedinchanidx is 1-based, so 1 selects InputChannels[0]; selectedouchanidx is not
        /// read here.
        /// </summary>
        void processOutputChannelEqualizationData(int selectedinchanidx, int selectedouchanidx)
        {
            while (processDataThreadRunning)
            {
                if (circularBufferIn.Count != 0)
                {
                    dataIn = circularBufferIn.Dequeue();

                    // recdata is built only when it is still null, as one column of BufferSize
                    // rows, and is then reused for every later buffer.
                    if (recdata == null)
                        recdata = Matrix<float>.Build.Dense(deviceCapabilities.BufferSize, 1);

                    // Splits 0..BufferSize into ranges that run in parallel. Each index j belongs
                    // to exactly one range, so no two tasks write the same element.
                    OrderablePartitioner<Tuple<int, int>> rangePartitioner = Partitioner.Create(0, deviceCapabilities.BufferSize);

                    Parallel.ForEach(rangePartitioner, (range, loopState) =>
                    {
                        for (int j = range.Item1; j < range.Item2; j++)
                        {
                            // The raw sample is multiplied by VMax and divided by
                            // Sensitivity/1000. For example, a sample of 0.5 with VMax 10 and
                            // Sensitivity 50 gives 0.5*10/0.05 = 100.
                            timeSignalIn[j, 0] = dataIn[j] * InputChannels[selectedinchanidx - 1].VMax / (InputChannels[selectedinchanidx - 1].Sensitivity / 1000);
                            recdata[j, 0] = Convert.ToSingle(timeSignalIn[j, 0]);
                             timeSignalInFloat[j] = Convert.ToSingle(timeSignalIn[j, 0]);
                        }
                    });

                    // Samples are scaled on every pass but written to _writerIn only while
                    // recording is set.
                    if (recording)
                    {
                        _writerIn.WriteSamples(timeSignalInFloat, 0, timeSignalInFloat.Length);
                    }                   
                }
            }
        }

        void TimeDataRecording(TimeDataRecordingSettings timeDataRecordingSettings)
        {
            // FreeRun starts in the triggered state, so every buffer is written from the first
            // one. Any other trigger type makes the worker search each buffer for a level crossing
            // first.
            if (timeDataRecordingSettings.TriggerType == TriggerTypes.FreeRun)
            {
                triggered = true;
            }
            else
            {
                triggered = false;
            }

            // The setting is 1-based; the worker compares this zero-based value with a channel
            // index, so TriggerChannel 1 selects channel 0.
            triggerchan = timeDataRecordingSettings.TriggerChannel - 1;
            triggerlevel = timeDataRecordingSettings.TriggerLevel;

            // The thread is created here but started only after the shared arrays and the queue
            // below exist, so the worker never sees them unassigned.
            processDataThread = new Thread(() => processTimeDataRecordingData());

            // The array is indexed [frame, channel] and covers every device input, active or not.
            // timeSignalInFloat holds one interleaved buffer of active channels only.
            timeSignalIn = new double[deviceCapabilities.BufferSize, InputChannels.Count];
            timeSignalInFloat = new float[activeInputs.Count * deviceCapabilities.BufferSize];

            // The queue holds at most 1000 buffers waiting for the worker.
            circularBufferIn = new CircularBuffer<float[]>(1000);

            processDataThreadRunning = true;
            processDataThread.Start();

            asioOut = new AsioOut(SelectedDevice);
            // Offset 0 means the recorded channels begin at the device's first input.
            asioOut.InputChannelOffset = 0;
 
            WaveFormat settingsIn;
            string outpathIn = "";
            string outpathIn_temp = "";

            switch (timeDataRecordingSettings.RecordingFileFormatType)
            {
                case RecordingFileFormatTypes.WAV:
                    outpathIn = applicationSettings.DataFolder;

                    if (!Directory.Exists(outpathIn))
                        Directory.CreateDirectory(outpathIn);

                    // The three format branches differ only in the extension they search for and
                    // append. The temporary file is a WAV in every case.
                    if (timeDataRecordingSettings.AutoIncrementFilename)
                    {
                        // Determine filename with the highest number if more already exist
                        int filenameend = 0;

                        // Finds existing files of the form Filename_*.wav and picks one number
                        // above the largest suffix found. For example, rec_0.wav and rec_3.wav
                        // give rec_4.wav. With no matches the number stays 0.
                        var xmlFileListIn = Directory.EnumerateFiles(outpathIn, timeDataRecordingSettings.Filename + "_*.wav", SearchOption.TopDirectoryOnly);
                        foreach (string currentFile in xmlFileListIn)
                        {
                            // The whole path is split on underscores and the last piece is taken,
                            // so only the text after the final underscore is parsed.
                            var items = currentFile.Split(new[] { "_" }, StringSplitOptions.None);
                            var ext = items[items.GetLength(0)-1];
                            ext = ext.Replace(".wav", "");
                            // A suffix that does not parse yields 0. This still moves filenameend
                            // to at least 1.
                            int.TryParse(ext, out var outputnumber);

                            if (outputnumber >= filenameend)
                            {
                                filenameend = outputnumber + 1;
                            }
                        }

                        outpathIn = outpathIn + "\\" + timeDataRecordingSettings.Filename + "_" + filenameend.ToString() + ".wav";
                    }
                    else
                    {
                        outpathIn = outpathIn + "\\" + timeDataRecordingSettings.Filename + ".wav";
                    }

                    // rec_4.wav becomes rec_4_temp.wav. All samples are written there first, and
                    // the final name is produced after the latency trim.
                    outpathIn_temp = outpathIn.Replace(".wav", "_temp.wav");

                break;

                case RecordingFileFormatTypes.HDF5:
                    outpathIn = applicationSettings.DataFolder;

                    if (!Directory.Exists(outpathIn))
                        Directory.CreateDirectory(outpathIn);

                    if (timeDataRecordingSettings.AutoIncrementFilename)
                    {
                        // Determine filename with the highest number if more already exist
                        int filenameend = 0;

                        var xmlFileListIn = Directory.EnumerateFiles(outpathIn, timeDataRecordingSettings.Filename + "_*.h5", SearchOption.TopDirectoryOnly);
                        foreach (string currentFile in xmlFileListIn)
                        {
                            var items = currentFile.Split(new[] { "_" }, StringSplitOptions.None);
                            var ext = items[items.GetLength(0)-1];
                            ext = ext.Replace(".h5", "");
                            int.TryParse(ext, out var outputnumber);

                            if (outputnumber >= filenameend)
                            {
                                filenameend = outputnumber + 1;
                            }
                        }

                        outpathIn = outpathIn + "\\" + timeDataRecordingSettings.Filename + "_" + filenameend.ToString() + ".h5";
                    }
                    else
                    {
                        outpathIn = outpathIn + "\\" + timeDataRecordingSettings.Filename + ".h5";
                    }

                    // HDF5 output is also staged in a temporary WAV, so the .h5 extension becomes
                    // _temp.wav here.
                    outpathIn_temp = outpathIn.Replace(".h5", "_temp.wav");

                    break; 

                case RecordingFileFormatTypes.MATLAB:
                    outpathIn = applicationSettings.DataFolder;

                    if (!Directory.Exists(outpathIn))
                        Directory.CreateDirectory(outpathIn);

                    if (timeDataRecordingSettings.AutoIncrementFilename)
                    {
                        // Determine filename with the highest number if more already exist
                        int filenameend = 0;

                        var xmlFileListIn = Directory.EnumerateFiles(outpathIn, timeDataRecordingSettings.Filename + "_*.mat", SearchOption.TopDirectoryOnly);
                        foreach (string currentFile in xmlFileListIn)
                        {
                            var items = currentFile.Split(new[] { "_" }, StringSplitOptions.None);
                            var ext = items[items.GetLength(0)-1];
                            ext = ext.Replace(".mat", "");
                            int.TryParse(ext, out var outputnumber);

                            if (outputnumber >= filenameend)
                            {
                                filenameend = outputnumber + 1;
                            }
                        }

                        outpathIn = outpathIn + "\\" + timeDataRecordingSettings.Filename + "_" + filenameend.ToString() + ".mat";
                    }
                    else
                    {
                        outpathIn = outpathIn + "\\" + timeDataRecordingSettings.Filename + ".mat";
                    }

                    // As with HDF5, MATLAB output is staged in a temporary WAV that is converted
                    // once recording ends.
                    outpathIn_temp = outpathIn.Replace(".mat", "_temp.wav");

                break; 
            }

            // The temporary file stores 32-bit float samples with one channel per active input,
            // matching what the worker writes.
            settingsIn = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);
            recordingWriterIn = new WaveFileWriter(outpathIn_temp, settingsIn);

            // No playback source is given; all InputChannels.Count device inputs are recorded at
            // the device sample rate.
            asioOut.InitRecordAndPlayback(null, InputChannels.Count, (int)deviceCapabilities.SampleRate);

            // Sized for one interleaved buffer of every device input.
            interleavedSamplesIn = new float[InputChannels.Count * deviceCapabilities.BufferSize];

            Stopwatch receptionTimer = new Stopwatch();

            // The handler is attached before Play so that no buffer from the device is missed.
            asioOut.AudioAvailable += AsioOut_AudioAvailable;
            asioOut.Play();

            // Wait for trigger
            do
            {
                // Spins, sending feedback on every pass, until the worker thread sets triggered.
                // With FreeRun it is already true, and the loop body runs once.
                OnFeedback("MEASURE", "Waiting for trigger...");
            } while (triggered == false);

            // Timing starts at the trigger, so the time spent waiting does not count toward
            // RecordingTime.
            receptionTimer.Start();

            do
            {
                // Reports progress and passes the latest scaled buffer in recdata on every pass
                // until RecordingTime seconds have elapsed.
                OnTimeUpdated("Time elapsed (s): ", receptionTimer.Elapsed.TotalSeconds, timeDataRecordingSettings.RecordingTime);
                if (recdata != null)
                    OnTimeDataRecorded(recdata.ToArray());
            } while (receptionTimer.Elapsed.TotalSeconds < timeDataRecordingSettings.RecordingTime);

            // Clearing the flag lets the worker leave its loop. The sleep gives it time to finish
            // the buffer it is processing before it is aborted.
            processDataThreadRunning = false;

            // clean up!
            Thread.Sleep(1000);
            processDataThread.Abort();

            // Reports the full recording time so the final progress shows completion even if the
            // last measured value fell short.
            OnTimeUpdated("Time elapsed (s): ", timeDataRecordingSettings.RecordingTime, timeDataRecordingSettings.RecordingTime);            

            if (asioOut != null)
            {
                // Stop is called only if the device is still playing; the event handler is then
                // detached and the device released.
                if (asioOut.PlaybackState != PlaybackState.Stopped)
                {
                    receptionTimer.Stop();
                    asioOut.Stop();
                }

                asioOut.AudioAvailable -= AsioOut_AudioAvailable;
                asioOut.Dispose();
                asioOut = null;
            }

            // The writer is closed before the temporary file is reopened for reading below, so the
            // file is complete when it is read.
            recordingWriterIn.Close();
            recordingWriterIn.Dispose();
            recordingWriterIn = null;

            OnFeedback("INFO", "Removing input latency (device characteristics) from inputs...");

            // Take off the initial input latency -- Input(i+LP) has to become Input(i)
            WaveFileReader wfrIn = new WaveFileReader(outpathIn_temp);
            var siIn = wfrIn.ToSampleProvider();
            // The reader is moved past the first InputLatency frames, since each frame is 4 bytes
            // times the active channel count. For example, 2 inputs and a latency of 256 skip 2048
            // bytes.
            wfrIn.Position = 4 * activeInputs.Count * deviceCapabilities.InputLatency; //  32 bit floating point is 4 bytes per sample
            settingsIn = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);
            var _writerIn = new WaveFileWriter(outpathIn_temp.Replace("_temp.wav", "_temp2.wav"), settingsIn);
            // The frame count drops by the same latency, so reading stops at the real end of the
            // data.
            int samplestimeIn = (int)wfrIn.SampleCount - deviceCapabilities.InputLatency;
            var bufferIn = new float[activeInputs.Count];

            // Copies one frame per pass, with activeInputs.Count samples each, into a _temp2.wav
            // file.
            for (var samples1 = 0; samples1 < samplestimeIn; samples1++)
            {
                siIn.Read(bufferIn, 0, activeInputs.Count);
                
                for (int k = 0; k < activeInputs.Count; k++)
                {
                    _writerIn.WriteSample((float)bufferIn[k]);
                }
            }

            _writerIn.Close();
            _writerIn.Dispose();
            _writerIn = null;

            wfrIn.Close();
            wfrIn.Dispose();
            wfrIn = null;

            // Delete the original *_temp.wav
            File.Delete(outpathIn_temp);

            // _temp2.wav becomes the new _temp.wav
            File.Copy(outpathIn_temp.Replace("_temp.wav", "_temp2.wav"), outpathIn_temp, true);
            // After the copy, the trimmed data sits under the _temp.wav name and the intermediate
            // _temp2.wav is removed.
            File.Delete(outpathIn_temp.Replace("_temp.wav", "_temp2.wav"));

            if (timeDataRecordingSettings.RecordingFileFormatType == RecordingFileFormatTypes.WAV)
            {
                // For WAV output, the trimmed file is simply renamed from rec_4_temp.wav to
                // rec_4.wav.
                File.Copy(outpathIn_temp, outpathIn_temp.Replace("_temp.wav", ".wav"), true);
                File.Delete(outpathIn_temp);
                outpathIn_temp = outpathIn_temp.Replace("_temp.wav", ".wav");
            }

            if (timeDataRecordingSettings.RecordingFileFormatType == RecordingFileFormatTypes.HDF5)
            {
                wfrIn = new WaveFileReader(outpathIn_temp);
                samplestimeIn = (int)wfrIn.SampleCount;
                siIn = wfrIn.ToSampleProvider();
                // Builds a local matrix with one row per frame and one column per active input, in
                // the order those inputs appear in the temporary file. This local name hides the
                // recdata field.
                Matrix<float> recdata = Matrix<float>.Build.Dense(samplestimeIn, activeInputs.Count);
                bufferIn = new float[activeInputs.Count];

                for (var samples1 = 0; samples1 < samplestimeIn; samples1++)
                {
                    siIn.Read(bufferIn, 0, activeInputs.Count);

                    for (int k = 0; k < activeInputs.Count; k++)
                    {
                        recdata[samples1, k] = (float)bufferIn[k];
                    }
                }

                H5.open();
                // ACC_TRUNC overwrites any existing file of the same name.
                h5fileId = H5F.create(outpathIn_temp.Replace("_temp.wav", ".h5"), H5F.ACC_TRUNC);
                h5datagroupId = H5G.create(h5fileId, "time_data", 0);

                // The sampling rate is stored as an attribute of the time_data group.
                Hdf5.WriteAttribute<double>(h5datagroupId, "sampling_frequency", deviceCapabilities.SampleRate);

                // Each channel becomes a one-dimensional dataset whose length is the frame count.
                // Maximum size and chunk size equal the full length, so each dataset is written as
                // a single chunk.
                rank = 1;
                currentDims = new ulong[rank];
                maxDims = new ulong[rank];

                currentDims[0] = (ulong)samplestimeIn;
                maxDims[0] = currentDims[0];
                h5spaceId = H5S.create_simple(rank, currentDims, maxDims);
                h5propId = H5P.create(H5P.DATASET_CREATE);

                int status = H5P.set_chunk(h5propId, rank, currentDims);

                int columnCounter = 0;

                // Walks all device inputs but creates a dataset only for active ones.
                // columnCounter maps the k-th active input to matrix column k and to the dataset
                // name input_(k+1).
                for (int j = 0; j < InputChannels.Count; j++)
                {
                    if (InputChannels[j].IsActive)
                    {
                        h5datasetId = H5D.create(h5datagroupId, "input_" + (columnCounter + 1).ToString(), H5T.NATIVE_FLOAT, h5spaceId, 0, h5propId, 0);

                        // The column is copied to an array and pinned so its address stays fixed
                        // while the native write reads it; the handle is freed right after.
                        GCHandle pinDataArray = GCHandle.Alloc(recdata.Column(columnCounter).ToArray(), GCHandleType.Pinned);

                        status = H5D.write(h5datasetId, H5T.NATIVE_FLOAT, 0, 0, 0, pinDataArray.AddrOfPinnedObject());

                        pinDataArray.Free();

                        // The channel's name, sensitivity, unit, calibration date and dB reference
                        // are written through the group handle, with the dataset name passed as
                        // the last argument.
                        Hdf5.WriteAttribute<string>(h5datagroupId, "input_name", InputChannels[j].Name, "input_" + (columnCounter + 1).ToString());
                        Hdf5.WriteAttribute<double>(h5datagroupId, "sensitivity", InputChannels[j].Sensitivity, "input_" + (columnCounter + 1).ToString());
                        Hdf5.WriteAttribute<string>(h5datagroupId, "sensitivity_unit", InputChannels[j].SensitivityUnit, "input_" + (columnCounter + 1).ToString());
                        Hdf5.WriteAttribute<string>(h5datagroupId, "calibration_date", InputChannels[j].CalibrationDate.ToString(), "input_" + (columnCounter + 1).ToString());
                        Hdf5.WriteAttribute<double>(h5datagroupId, "dB_ref", InputChannels[j].dBRef, "input_" + (columnCounter + 1).ToString());

                        H5D.close(h5datasetId);
                        
                        columnCounter = columnCounter + 1;
                    }
                }

                // The group, then the file, then the library are closed, in the reverse order of
                // opening.
                H5G.close(h5datagroupId);
                H5F.close(h5fileId);
                H5.close();

                wfrIn.Close();
                wfrIn.Dispose();
                wfrIn = null;

                // The temporary WAV is deleted once its data is in the .h5 file. The path is then
                // set to the .h5 name, which the XML file name builds on.
                File.Delete(outpathIn_temp);

                outpathIn_temp = outpathIn_temp.Replace("_temp.wav", ".h5");
            }

            if (timeDataRecordingSettings.RecordingFileFormatType == RecordingFileFormatTypes.MATLAB)
            {
                wfrIn = new WaveFileReader(outpathIn_temp);
                samplestimeIn = (int)wfrIn.SampleCount;
                siIn = wfrIn.ToSampleProvider();
                Matrix<float> recdata = Matrix<float>.Build.Dense(samplestimeIn, activeInputs.Count);
                bufferIn = new float[activeInputs.Count];

                for (var samples1 = 0; samples1 < samplestimeIn; samples1++)
                {
                    siIn.Read(bufferIn, 0, activeInputs.Count);

                    for (int k = 0; k < activeInputs.Count; k++)
                    {
                        recdata[samples1, k] = (float)bufferIn[k];
                    }
                }

                FileInfo fileInfo = new FileInfo(outpathIn_temp);
                // The matrix is exported under the file's base name without _temp.wav. For
                // example, rec_4_temp.wav produces a matrix named rec_4 in rec_4.mat.
                Export.MatlabBinaryMatrix(recdata, fileInfo.Name.Replace("_temp.wav", ""), outpathIn_temp.Replace("_temp.wav", ".mat"), false);

                wfrIn.Close();
                wfrIn.Dispose();
                wfrIn = null;

                File.Delete(outpathIn_temp);

                outpathIn_temp = outpathIn_temp.Replace("_temp.wav", ".mat");
            }

            // Write input setup
            XmlSerializer serializerIn = new XmlSerializer(typeof(List<InputChannel>));

            // The setup file takes the final output path plus a suffix, for example rec_4.h5 -
            // Input Channels Setup.xml. It lists every input channel, active or not.
            using (StreamWriter writer = new StreamWriter(outpathIn_temp + " - Input Channels Setup.xml", false))
            {
                serializerIn.Serialize(writer, InputChannels);
            }
        }

        /// <summary>
        /// Runs on processDataThread and busy-polls circularBufferIn. Each buffer is read as
        /// BufferSize interleaved frames with one sample per device input.
        /// </summary>
        void processTimeDataRecordingData()
        {
            while (processDataThreadRunning)
            {
                if (circularBufferIn.Count != 0)
                {
                    dataIn = circularBufferIn.Dequeue();

                    // Allocated only once, with BufferSize rows and one column per active input.
                    // Each new buffer overwrites it, so it always holds the latest buffer for
                    // display.
                    if (recdata == null)
                        recdata = Matrix<float>.Build.Dense(deviceCapabilities.BufferSize, activeInputs.Count);

                    // i indexes active channels within a frame and is reset after the last
                    // channel; j runs across the whole buffer and packs the active samples in
                    // interleaved order.
                    int i = 0;
                    int j = 0;
                    if (triggered)
                    {
                        // With 3 inputs where input 1 is inactive, each frame puts input 0 into
                        // recdata column 0 and input 2 into column 1, adding two floats to
                        // timeSignalInFloat.
                        for (int ind = 0; ind < InputChannels.Count * deviceCapabilities.BufferSize; ind++)
                        {
                            int myrow = ind % InputChannels.Count; // 0 for first sample, 1 for second, 2 for third, 0 for fourth, 1 for fifth, etc...
                            int mycol = (int)ind / InputChannels.Count; // 0 for first 3 samples, 1 for second 3 samples, 2 for third 3 samples, etc...
                            timeSignalIn[mycol, myrow] = dataIn[ind] * InputChannels[myrow].VMax / (InputChannels[myrow].Sensitivity / 1000);
                            if (InputChannels[myrow].IsActive)
                            {
                                recdata[mycol, i] = Convert.ToSingle(timeSignalIn[mycol, myrow]);
                                timeSignalInFloat[j] = Convert.ToSingle(timeSignalIn[mycol, myrow]);
                                i = i + 1;
                                j = j + 1;
                            }

                            if (myrow == (InputChannels.Count - 1))
                                i = 0;
                        }

                        // The array length equals activeInputs.Count times BufferSize, so the
                        // whole array is filled only when that count matches the number of inputs
                        // marked IsActive.
                        recordingWriterIn.WriteSamples(timeSignalInFloat, 0, timeSignalInFloat.Length);
                    }
                    else
                    {
                        // Only the trigger channel's samples are scaled and compared with the
                        // level, using their absolute value.
                        int limitChecker = 0;
                        int indexOfTotalGlobalChannel = 0;

                        // Figure out if the samples exceeds trigger level
                        for (int k = 0; k < InputChannels.Count * deviceCapabilities.BufferSize; k++)
                        {
                            int myrow = k % InputChannels.Count;
                            int mycol = (int)k / InputChannels.Count;

                            if(myrow == triggerchan)
                            {
                                double mysample = dataIn[k] * InputChannels[myrow].VMax / (InputChannels[myrow].Sensitivity / 1000);
  
                                if (Math.Abs(mysample) >= triggerlevel)
                                {
                                    // limitChecker is the interleaved index of the start of the
                                    // frame that crossed the level, and indexOfTotalGlobalChannel
                                    // is that frame. Scanning stops at the first crossing.
                                    limitChecker = mycol * InputChannels.Count;
                                    indexOfTotalGlobalChannel = mycol;
                                    triggered = true;
                                    break;
                                }
                            }
                        }

                        // When no sample in the buffer reaches the level, the whole buffer is
                        // dropped and the next one is tested.
                        if (triggered)
                        {
                            // Keeps the frames from the trigger frame to the end of the buffer.
                            // For example, with BufferSize 512, a crossing in frame 100 and 2
                            // active inputs, 412 frames and 824 floats remain. This local array
                            // hides the timeSignalInFloat field.
                            double[,] h = new double[deviceCapabilities.BufferSize - indexOfTotalGlobalChannel, InputChannels.Count];
                            float[] timeSignalInFloat = new float[activeInputs.Count * (deviceCapabilities.BufferSize - indexOfTotalGlobalChannel)];

                            for (int ind = limitChecker; ind < InputChannels.Count * deviceCapabilities.BufferSize; ind++)
                            {
                                // Row and column are counted from the start of the trigger frame,
                                // not from the start of the buffer.
                                int myrow = (ind - limitChecker) % InputChannels.Count;
                                int mycol = (ind - limitChecker) / InputChannels.Count;
                                // i is still 0 from its declaration, so the active samples are
                                // packed from the start of the local array.
                                h[mycol, myrow] = dataIn[ind] * InputChannels[myrow].VMax / (InputChannels[myrow].Sensitivity / 1000);
                                if (InputChannels[myrow].IsActive)
                                {
                                    timeSignalInFloat[i] = Convert.ToSingle(h[mycol, myrow]);
                                    i = i + 1;
                                }
                            }

                            // Only the triggered part of this first buffer is written. Later
                            // buffers take the triggered branch above and are written whole.
                            recordingWriterIn.WriteSamples(timeSignalInFloat, 0, timeSignalInFloat.Length);
                        }
                    }
                }
            }
        }
    }
}
