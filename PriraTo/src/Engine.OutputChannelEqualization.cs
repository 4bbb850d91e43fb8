/*
 * Runs one output-channel equalization measurement from start to finish on an ASIO device. It
 * plays the prepared generator signal on one output while recording one input, then turns the
 * recording into a frequency response and saves it. The recording passes through a chain of files
 * under Working Data that share one path: the raw capture, then a copy with device latencies cut,
 * then a two-column file pairing the latency-aligned recording with the scaled generator signal.
 * Each file replaces the one before it by delete and rename, and the FRF stage depends on that
 * order because it reads the two-column layout. Broadband signals are analysed block by block with
 * MultiSIMOFFTProcessing, while stepped sines are fitted one frequency at a time by least squares.
 * Results go to listeners through the event-raising methods, to the data folder as XML, CSV or
 * MATLAB files, and, unless verify is set, into the channel's EQFile, which is saved with the
 * channel list.
 */
using MathNet.Numerics.LinearAlgebra;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.Asio;
using SignalProcessing.Library;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Policy;
using System.Threading;
using System.Windows;
using System.Xml.Serialization;
using Complex = System.Numerics.Complex;

namespace PriraTo
{
    public partial class Engine : IDisposable
    {
        /// <summary>
        /// inchanidx and ouchanidx are 1-based. Every lookup subtracts one before indexing
        /// InputChannels, OutputChannels, the generator results and waveProviderGen, and the ASIO
        /// channel offsets get the same zero-based values. When verify is true the measurement and
        /// file export still run, but the channel's EQFile is left as it was, so a verification
        /// pass does not replace the equalization already assigned. The method blocks its caller
        /// for the whole playback time. If the generator for the channel cannot be prepared, it
        /// returns early with only feedback messages.
        /// </summary>
        private void OutputChannelEqualization(EqualizationSettings equalizationSettings, int inchanidx, int ouchanidx, bool verify)
        {
            // Activate Output Channel corresponding to the selected index
            for (int i = 0; i < this.OutputChannels.Count; i++)
            {
                // Only the output matching ouchanidx stays active; all others are switched off. If
                // ouchanidx is outside 1..Count, no channel ends up active. The flags are set
                // before PrepareGenerators is called on the next step.
                if (i == ouchanidx - 1) OutputChannels[i].IsActive = true;
                else OutputChannels[i].IsActive = false;                
            }

            // Prepare data generator
            GenResult[] generators = PrepareGenerators(true);
            // A missing EQ file is checked first and stops the run before any device or thread is
            // started, so nothing needs releasing on this path.
            if (!generators[ouchanidx - 1].eqfound)
            {
                OnFeedback("ERROR", "The EQ file for " + this.OutputChannels[ouchanidx - 1].Name + " doesn't exist.");
                OnFeedback("ERROR", "Operation canceled.");
                return;
            }
            else if(!generators[ouchanidx - 1].succeed)
            {
                // A failed result that still names a .wav file means a signal was produced, and a
                // non-zero peak then marks a level problem. The peak is reported in volts by
                // scaling it by VMax: a peak of 1.25 with VMax 10 reports 12.50 V against a 10 V
                // limit. A zero peak falls through to the generic message, which prints the result
                // text.
                if(generators[ouchanidx - 1].result.EndsWith(".wav"))
                {
                    if(generators[ouchanidx - 1].peak != 0)
                    {
                        OnFeedback("ERROR", "The output signal maximum peak value is " + (generators[ouchanidx - 1].peak * this.OutputChannels[ouchanidx - 1].VMax).ToString("0.00") + " V. It exceeds " + this.OutputChannels[ouchanidx - 1].VMax.ToString() + " V.");
                        OnFeedback("ERROR", "You should reduce the level of the output signal.");
                        OnFeedback("ERROR", "Operation canceled.");
                    }
                    else
                    {
                        OnFeedback("ERROR", "Error with Output Channel " + ouchanidx.ToString() + ":");
                        OnFeedback("ERROR", generators[ouchanidx - 1].result);
                        OnFeedback("ERROR", "Operation canceled.");
                    }
                }
                else
                {
                    // When result is not a wave path, it carries the error text itself and is
                    // printed as it is.
                    OnFeedback("ERROR", generators[ouchanidx - 1].result);
                    OnFeedback("ERROR", "Operation canceled.");
                }
                return;
            }

            // The generated file is opened only to count its samples. The recording window is the
            // signal length plus four device buffers plus both converter latencies, so capture
            // continues after the signal ends. Example: 96000 samples at 48000 Hz is 2 s;
            // 512-sample buffers add 4*512/48000 ≈ 0.043 s; latencies of 10 and 12 add 0.022 s;
            // the total is about 2.065 s.
            WaveFileReader waveFileReader = new WaveFileReader(generators[ouchanidx - 1].result);
            double recordingTime = waveFileReader.SampleCount / (double)deviceCapabilities.SampleRate;
            // InputLatencyTime and OutputLatencyTime are divided by 1000 here, so they are taken
            // as milliseconds. InputLatency and OutputLatency, used further down, are treated as
            // sample counts.
            recordingTime = recordingTime + (4 * (double)deviceCapabilities.BufferSize / (double)deviceCapabilities.SampleRate) +
                                ((double)deviceCapabilities.InputLatencyTime / 1000) + ((double)deviceCapabilities.OutputLatencyTime / 1000);
            waveFileReader.Close();
            waveFileReader.Dispose();
            waveFileReader = null;

            // Only stepped sine signals get their computed duration reported before playback.
            if(this.OutputChannels[ouchanidx - 1].SignalType == GeneratorSignalType.Step) OnFeedback("SETUP", "Duration: " + recordingTime.ToString("0.00") + " s");

            // The worker thread captures both 1-based indexes and runs
            // processOutputChannelEqualizationData. The fields assigned next are allocated before
            // the thread starts: two sized to one device buffer for a single channel, plus a
            // circular buffer holding up to 1000 entries.
            processDataThread = new Thread(() => processOutputChannelEqualizationData(inchanidx, ouchanidx));
            timeSignalIn = new double[deviceCapabilities.BufferSize, 1];
            timeSignalInFloat = new float[deviceCapabilities.BufferSize];
            // Cipcular buffer
            circularBufferIn = new CircularBuffer<float[]>(1000);

            // Start task for processing data
            processDataThreadRunning = true;
            // processDataThreadRunning is set before Start; clearing this same flag later is what
            // ends capture on the worker side.
            processDataThread.Start();

            // Create interface for Driver
            asioOut = new AsioOut(SelectedDevice);
            // NAudio channel offsets are zero-based, hence the minus one: input channel 3 becomes
            // offset 2. These offsets choose which physical input is recorded and which output
            // plays this channel's waveProviderGen entry.
            asioOut.InputChannelOffset = inchanidx - 1;
            asioOut.ChannelOffset = ouchanidx - 1;

            string saveTo = "";

            // The capture writer is opened on the Working Data path that the latency step reopens
            // afterwards. Its name combines the channel Number and signal type, for example
            // 'Output Channel 2 Equalization Recording - Sweep.wav'. The file is mono 32-bit IEEE
            // float at the device rate, which is why positions in it are later computed as four
            // bytes per sample.
            if (recording)
            {
                WaveFormat waveFormat = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, 1);
                saveTo = this.userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + ".wav";
                _writerIn = new WaveFileWriter(saveTo, waveFormat);
            }

            // InitRecordAndPlayback is called after both channel offsets are set. It records one
            // channel at the device sample rate while playing the selected generator provider.
            // interleavedSamplesIn is sized to one buffer, which matches a single recorded
            // channel.
            asioOut.InitRecordAndPlayback(waveProviderGen[ouchanidx - 1], 1, (int)deviceCapabilities.SampleRate);
            interleavedSamplesIn = new float[deviceCapabilities.BufferSize];

            Stopwatch sw = new Stopwatch();
            asioOut.AudioAvailable += AsioOut_AudioAvailable;
            asioOut.Play();
            sw.Start(); 
            // The stopwatch starts right after Play. This loop polls it without sleeping, sending
            // the elapsed time and, once recdata exists, a copy of it as an array to listeners,
            // until recordingTime has passed.
            do
            {
                OnTimeUpdated("Time elapsed (s): ", sw.Elapsed.TotalSeconds, recordingTime);
                if (recdata != null) OnTimeDataRecorded(recdata.ToArray());
            }
            while (sw.Elapsed.TotalSeconds < recordingTime);


            // Stop capturing audio
            processDataThreadRunning = false;
            // Clearing processDataThreadRunning asks the worker loop to end. The method then waits
            // one second before calling Abort on the thread.
            Thread.Sleep(1000);
            processDataThread.Abort();
            // A last update reports elapsed time equal to the total, so listeners receive the full
            // duration rather than the last polled value.
            OnTimeUpdated("Time elapsed (s): ", recordingTime, recordingTime);

            // Stop the audio device
            if (asioOut != null)
            {
                // Stop is called only while playback is still running. The AudioAvailable handler
                // is detached before Dispose releases the driver, and the field is set to null so
                // no later code sees an open device.
                if (asioOut.PlaybackState != PlaybackState.Stopped)
                {
                    sw.Stop();
                    asioOut.Stop();
                }
                asioOut.AudioAvailable -= AsioOut_AudioAvailable;

                // release asio driver
                asioOut.Dispose();
                asioOut = null;
            }

            // Close streams etc
            if (recording)
            {
                // Closing the writer completes the capture file before the same path is opened for
                // reading in the latency step.
                _writerIn.Close();
                _writerIn.Dispose();
                _writerIn = null;
            }

            // This waveFileReaderGen is the field. The measuring branch below declares a local
            // with the same name for its own reader of the generator file.
            waveFileReaderGen.Close();
            waveFileReaderGen.Dispose();
            waveFileReaderGen = null;

            // Each generator provider is cast to WaveFileReader and closed. The empty catch skips
            // an entry that is null or of another provider type, so one such entry does not stop
            // the loop. Afterwards both the array and the multiplexing provider fields are set to
            // null.
            int i2 = 0;
            while (i2 < this.waveProviderGen.Length)
            {
                try
                {
                    var waveFileReaderGen2 = (WaveFileReader)waveProviderGen[i2];
                    waveFileReaderGen2.Close();
                    waveFileReaderGen2.Dispose();
                }
                catch
                {

                }
                i2++;
            }
            waveProviderGen = null;
            multiplexingWaveProvider = null;

            // Remove latencies (input and output hardware in samples) at the beginning of the file
            OnFeedback("INFO", "Removing input & output latencies (device characteristics) from input...");
            // Device latency is removed by starting the read after the first InputLatency +
            // OutputLatency samples. Position is in bytes and the capture is mono float, so the
            // offset is four bytes per sample. Example: latencies of 256 and 288 skip 544 samples,
            // which is byte 2176.
            WaveFileReader waveFileReaderIn = new WaveFileReader(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + ".wav");
            ISampleProvider mxstreamIn = waveFileReaderIn.ToSampleProvider();
            long samples = waveFileReaderIn.SampleCount;
            waveFileReaderIn.Position = 4 * (deviceCapabilities.InputLatency + deviceCapabilities.OutputLatency);

            WaveFormat waveFormatLatencies = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, 1);
            WaveFileWriter writerLatencies = new WaveFileWriter(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + " - Latencies removed.wav", waveFormatLatencies);

            float[] bufferLatencies;
            bufferLatencies = new float[1024];
            // The loop copies exactly SampleCount minus the skipped samples into a new file,
            // reading one sample per Read call. For 100000 captured samples with 544 skipped, it
            // writes 99456. bufferLatencies holds 1024 floats, but only its first slot is used.
            for (int i = 0; i < (samples - (deviceCapabilities.InputLatency + deviceCapabilities.OutputLatency)); i++)
            {
                mxstreamIn.Read(bufferLatencies, 0, 1);
                writerLatencies.WriteSample(bufferLatencies[0]);
            }

            writerLatencies.Close();
            writerLatencies.Dispose();
            writerLatencies = null;

            waveFileReaderIn.Close();
            waveFileReaderIn.Dispose();
            waveFileReaderIn = null;

            // Delete followed by Move puts the trimmed data back under the original capture name,
            // so each later step opens the same path no matter how many trims came before.
            File.Delete(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + ".wav");
            File.Move(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + " - Latencies removed.wav", 
                        userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + ".wav");


            // Calculate latency between input and output
            if (equalizationSettings.MeasureAndRemoveExtraLatency)
            {
                // With MeasureAndRemoveExtraLatency set, the remaining delay between generator and
                // capture is measured and stored on the input channel. Otherwise the else branch
                // reuses the Latency already stored there. Both branches end by writing the same
                // two-column file.
                OnFeedback("INFO", "Calculating and removing latency between input and output...");

                // Re-read input
                waveFileReaderIn = new WaveFileReader(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + ".wav");
                mxstreamIn = waveFileReaderIn.ToSampleProvider();

                // Read output
                float[] floatsGenerated, floatsRecorded;
                // A local reader of the generator file is opened here. Inside this block it hides
                // the field of the same name.
                WaveFileReader waveFileReaderGen = new WaveFileReader(generators[ouchanidx - 1].result);
                ISampleProvider mxstreamGen = waveFileReaderGen.ToSampleProvider();

                // Only as many samples as both files share are compared. When that span is longer
                // than the seconds field, a window of exactly that length is correlated instead.
                // Example: at 48000 Hz with seconds set to 5, both arrays hold 240000 samples.
                samples = Math.Min(waveFileReaderIn.SampleCount, waveFileReaderGen.SampleCount);
                if (samples / deviceCapabilities.SampleRate > seconds)
                {
                    // Seconds from of the end of the signals
                    floatsGenerated = new float[seconds * (int)deviceCapabilities.SampleRate];
                    floatsRecorded = new float[seconds * (int)deviceCapabilities.SampleRate];
                    // The window start is computed from the generator's length and used for both
                    // files, so the two tail windows begin at the same sample index. Example: a
                    // 720000-sample generator with a 240000-sample window starts both reads at
                    // sample 480000, which is byte 1920000.
                    long solapamiento = waveFileReaderGen.SampleCount - (long)(deviceCapabilities.SampleRate * seconds);
                    long solapamientoIn = solapamiento;
                    switch (this.OutputChannels[ouchanidx - 1].SignalType)
                    {
                        case GeneratorSignalType.Sweep:
                            // A rising sweep or step, where the start frequency is below the end
                            // frequency, is read from its tail. A falling one is read from the
                            // beginning, and every other signal type also starts at zero. Both
                            // positions count four bytes per sample.
                            if (this.OutputChannels[ouchanidx - 1].SweepSine.StartFrequency < this.OutputChannels[ouchanidx - 1].SweepSine.EndFrequency)
                            {
                                waveFileReaderIn.Position = 4 * solapamientoIn;
                                waveFileReaderGen.Position = 4 * solapamiento;
                            }
                            else
                            {
                                waveFileReaderIn.Position = 0;
                                waveFileReaderGen.Position = 0;
                            }
                            break;
                        case GeneratorSignalType.Step:
                            if (this.OutputChannels[ouchanidx - 1].StepSine.StartFrequency < this.OutputChannels[ouchanidx - 1].StepSine.EndFrequency)
                            {
                                waveFileReaderIn.Position = 4 * solapamientoIn;
                                waveFileReaderGen.Position = 4 * solapamiento;
                            }
                            else
                            {
                                waveFileReaderIn.Position = 0;
                                waveFileReaderGen.Position = 0;
                            }
                            break;
                        default:
                            waveFileReaderIn.Position = 0;
                            waveFileReaderGen.Position = 0;
                            break;
                    }
                }
                else
                {
                    // Shorter signals are correlated whole, trimmed to an even length when odd:
                    // 9999 shared samples become 9998.
                    if (samples % 2 != 0)
                    {
                        floatsGenerated = new float[samples - 1];
                        floatsRecorded = new float[samples - 1];
                    }
                    else
                    {
                        floatsGenerated = new float[samples];
                        floatsRecorded = new float[samples];
                    }
                    waveFileReaderIn.Position = 0;
                    waveFileReaderGen.Position = 0;
                }

                // The sample providers read through their WaveFileReader, so the positions set
                // just above decide which window fills each array.
                mxstreamIn.Read(floatsRecorded, 0, floatsRecorded.Length);
                mxstreamGen.Read(floatsGenerated, 0, floatsGenerated.Length);

                waveFileReaderIn.Close();
                waveFileReaderIn.Dispose();
                waveFileReaderIn = null;
                waveFileReaderGen.Close();
                waveFileReaderGen.Dispose();
                waveFileReaderGen = null;

                // Cross-Corelation
                Vector<double> signalGen, signalRec;
                // The float buffers are widened into MathNet vectors. Both arrays were given the
                // same size above, so indexing signalRec up to signalGen.Count stays in range.
                signalGen = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(floatsGenerated.Length);
                signalRec = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(floatsRecorded.Length);
                for (int i = 0; i < signalGen.Count; i++)
                {
                    signalGen[i] = (double)floatsGenerated[i];
                    signalRec[i] = (double)floatsRecorded[i];
                }
                // CalculateInputChannelLatency gets the recording first and the generator second.
                // Its integer result is treated as a count of samples: it is logged, stored as the
                // input channel's Latency, and then that many leading samples are dropped from the
                // recording.
                int latency = CalculateInputChannelLatency(signalRec, signalGen);
                GC.Collect();
                OnFeedback("RESULT", "Latency (samples): " + latency.ToString());
                // Assign result to input channel latency
                this.InputChannels[inchanidx - 1].Latency = latency;

                // Re-read again input
                waveFileReaderIn = new WaveFileReader(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + ".wav");
                mxstreamIn = waveFileReaderIn.ToSampleProvider();

                // Remove latency between input and output
                int length = (int)waveFileReaderIn.SampleCount;
                // The whole capture is read again rather than the correlation window, because the
                // shift applies to the full recording.
                floatsRecorded = new float[length];
                mxstreamIn.Read(floatsRecorded, 0, floatsRecorded.Length);

                waveFileReaderIn.Close();
                waveFileReaderIn.Dispose();
                waveFileReaderIn = null;

                // Copy vector
                signalRec = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(length);
                for (int i = 0; i < signalRec.Count; i++)
                {
                    signalRec[i] = (double)floatsRecorded[i];
                }
                // Remove latency
                Vector<double> signalRecShifted;
                // CopySubVectorTo takes a source start, a destination start and a count, so the
                // shifted vector holds samples latency through length-1. Example: length 100000
                // with latency 300 gives 99700 samples, and former sample 300 is now at index 0. A
                // latency of zero leaves the recording unchanged.
                signalRecShifted = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(length - latency);
                signalRec.CopySubVectorTo(signalRecShifted, latency, 0, length - latency);

                WaveFileReader waveFileReaderGenCnt;
                ISampleProvider mxstreamGenCnt;
                // The pair file is limited to the shorter of the shifted recording and the
                // generator file, so every frame has a value in both columns. The generator reader
                // starts at position 0, which lines generator sample i up with shifted recording
                // sample i.
                samples = signalRecShifted.Count;
                waveFileReaderGenCnt = new WaveFileReader(generators[ouchanidx - 1].result);
                mxstreamGenCnt = waveFileReaderGenCnt.ToSampleProvider();

                OnFeedback("INFO", "Concatenating input & output in the same file...");
                samples = Math.Min(samples, waveFileReaderGenCnt.SampleCount);
                waveFileReaderGenCnt.Position = 0;
                // The pair file is two-channel IEEE float, written interleaved. Each iteration
                // writes the recorded value first, then the generator sample scaled by VMax times
                // Sensitivity. Column 0 is therefore the recording and column 1 the scaled
                // generator, the layout the FRF stage reads back. Example: a generator sample of
                // 0.5 with VMax 10 and Sensitivity 2 is written as 10.
                WaveFormat waveFormatOut = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, 2);
                WaveFileWriter writer = new WaveFileWriter(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + " - Concatenation.wav", waveFormatOut);
                float[] buffer;
                buffer = new float[1024];
                for (int i = 0; i < samples; i++)
                {
                    writer.WriteSample((float)signalRecShifted[i]);
                    mxstreamGenCnt.Read(buffer, 0, 1);
                    writer.WriteSample(buffer[0] * (float)(this.OutputChannels[ouchanidx - 1].VMax * this.OutputChannels[ouchanidx - 1].Sensitivity));
                }

                writer.Close();
                writer.Dispose();
                writer = null;

                waveFileReaderGenCnt.Close();
                waveFileReaderGenCnt.Dispose();
                waveFileReaderGenCnt = null;

                // As in the device-latency step, the pair file replaces the capture under its
                // original name, so the FRF stage opens one fixed path whichever branch ran.
                File.Delete(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + ".wav");
                File.Move(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + " - Concatenation.wav",
                            userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + ".wav");
            }
            else
            {
                OnFeedback("INFO", "Reading and removing latency between input and output...");
                // Without a new measurement, the latency comes from the input channel as stored,
                // for example by an earlier run with MeasureAndRemoveExtraLatency. From here on
                // the steps match the measuring branch.
                int latency = this.InputChannels[inchanidx - 1].Latency;

                // Re-read again input
                waveFileReaderIn = new WaveFileReader(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + ".wav");
                mxstreamIn = waveFileReaderIn.ToSampleProvider();

                // Remove latency between input and output
                int length = (int)waveFileReaderIn.SampleCount;
                float[] floatsRecorded = new float[length];
                mxstreamIn.Read(floatsRecorded, 0, floatsRecorded.Length);

                waveFileReaderIn.Close();
                waveFileReaderIn.Dispose();
                waveFileReaderIn = null;

                // Copy vector
                Vector<double> signalRec;
                signalRec = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(length);
                for (int i = 0; i < signalRec.Count; i++)
                {
                    signalRec[i] = (double)floatsRecorded[i];
                }
                // Remove latency
                Vector<double> signalRecShifted;
                // A stored latency of zero copies the recording unchanged. Any other value is
                // trimmed exactly as in the measuring branch.
                signalRecShifted = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(length - latency);
                signalRec.CopySubVectorTo(signalRecShifted, latency, 0, length - latency);

                WaveFileReader waveFileReaderGenCnt;
                ISampleProvider mxstreamGenCnt;
                samples = signalRecShifted.Count;
                waveFileReaderGenCnt = new WaveFileReader(generators[ouchanidx - 1].result);
                mxstreamGenCnt = waveFileReaderGenCnt.ToSampleProvider();

                OnFeedback("INFO", "Concatenating input & output in the same file...");
                samples = Math.Min(samples, waveFileReaderGenCnt.SampleCount);
                waveFileReaderGenCnt.Position = 0;
                WaveFormat waveFormatOut = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, 2);
                WaveFileWriter writer = new WaveFileWriter(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + " - Concatenation.wav", waveFormatOut);
                float[] buffer;
                buffer = new float[1024];
                for (int i = 0; i < samples; i++)
                {
                    writer.WriteSample((float)signalRecShifted[i]);
                    mxstreamGenCnt.Read(buffer, 0, 1);
                    // The column order is the same as in the measuring branch: recording first,
                    // scaled generator second.
                    writer.WriteSample(buffer[0] * (float)(this.OutputChannels[ouchanidx - 1].VMax * this.OutputChannels[ouchanidx - 1].Sensitivity));
                }

                writer.Close();
                writer.Dispose();
                writer = null;

                waveFileReaderGenCnt.Close();
                waveFileReaderGenCnt.Dispose();
                waveFileReaderGenCnt = null;

                File.Delete(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + ".wav");
                File.Move(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + " - Concatenation.wav",
                            userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + ".wav");
            }

            // Calculate FRF and adjust
            waveFileReader = new WaveFileReader(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + ".wav");
            // The file reopened here is the two-column pair. Each frame is 8 bytes, and samples
            // counts the frames shared by both columns.
            mxstreamIn = waveFileReader.ToSampleProvider();
            samples = waveFileReader.SampleCount;

            OnFeedback("PROCESS", "Calculating FRF between input and output...");

            // Every signal type except stepped sine goes through block-wise FFT averaging. Stepped
            // sine is handled in the else branch by fitting one sinusoid per frequency step.
            if (!(this.OutputChannels[ouchanidx - 1].SignalType == GeneratorSignalType.Step))
            {
                // General settings
                equalizationSettings.AnalysisFFTSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
                // The analysis settings are overwritten with values from this run: the device
                // rate, uniform weighting on both columns, H1 estimation, and an averaging time
                // equal to the pair file's duration (240000 frames at 48000 Hz give 5 s). Overlap
                // is assigned to itself, so it keeps the value the caller supplied.
                equalizationSettings.AnalysisFFTSettings.ReferenceWeightingType = WeightingTypes.Uniform;
                equalizationSettings.AnalysisFFTSettings.ResponseWeightingType = WeightingTypes.Uniform;
                equalizationSettings.AnalysisFFTSettings.Overlap = equalizationSettings.AnalysisFFTSettings.Overlap;
                equalizationSettings.AnalysisFFTSettings.AveragingTime = (double)samples / equalizationSettings.AnalysisFFTSettings.SamplingFrequency;
                equalizationSettings.AnalysisFFTSettings.CalcFRF = true;
                equalizationSettings.AnalysisFFTSettings.FRFEstimator = FRFEstimatorTypes.H1;
                equalizationSettings.AnalysisFFTSettings.ReferenceSignalsIndexes = null;
                // One response/reference pair is copied from each crossChannels entry, in order;
                // an empty list gives an empty array.
                equalizationSettings.AnalysisFFTSettings.RespRefCouples = new (int, int)[this.crossChannels.Count];
                for (int c = 0; c < this.crossChannels.Count; c++)
                {
                    equalizationSettings.AnalysisFFTSettings.RespRefCouples[c] = (this.crossChannels[c].RespId, this.crossChannels[c].RefId);
                }
                // Save settings in a file
                XmlSerializer s = new XmlSerializer(typeof(EqualizationSettings));
                // The adjusted settings are written to Equalization Settings.xml, replacing any
                // earlier copy, before processing starts.
                using (StreamWriter writer = new StreamWriter(userAppDataPath + "\\Equalization Settings.xml", false))
                {
                    s.Serialize(writer, equalizationSettings);
                }
                // Processing
                this.equalizationProcessing = new MultiSIMOFFTProcessing(equalizationSettings.AnalysisFFTSettings, 2); // FFT_Measurement_Settings, MIMO degress of freedom
                // The processor is created for two channels, matching the pair file's columns.
                // totalAverages takes its Averages value, while the loop bound reads Averages from
                // the settings object.
                this.totalAverages = this.equalizationProcessing.Settings.Averages;
                MathNet.Numerics.LinearAlgebra.Matrix<double> dataBlock;
                dataBlock = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(equalizationSettings.AnalysisFFTSettings.BlockSize, 2);
                for (int currentAverage = 1; currentAverage <= equalizationSettings.AnalysisFFTSettings.Averages; currentAverage++)
                {
                    // Each average reads one block starting at the frame offset that
                    // Overlaping.Calculate_Offset returns for that average number, block size and
                    // overlap. The byte position is 8 per frame because each frame holds two
                    // floats.
                    int offset = Overlaping.Calculate_Offset(currentAverage, equalizationSettings.AnalysisFFTSettings.BlockSize, equalizationSettings.AnalysisFFTSettings.Overlap);
                    float[] floats;
                    floats = new float[2 * equalizationSettings.AnalysisFFTSettings.BlockSize];
                    waveFileReader.Position = 8 * offset;
                    mxstreamIn.Read(floats, 0, 2 * equalizationSettings.AnalysisFFTSettings.BlockSize);
                    // The interleaved floats are split into the two matrix columns: even indexes
                    // go to column 0 (recording) and odd indexes to column 1 (generator). Example:
                    // floats r0, g0, r1, g1 fill row 0 with r0, g0 and row 1 with r1, g1.
                    for (int i = 0; i < 2 * equalizationSettings.AnalysisFFTSettings.BlockSize; i++)
                    {
                        int r = i % 2;
                        int c = i / 2;
                        dataBlock[c, r] = (double)floats[i];
                    }
                    // After each block, the processor's current results are sent out with the
                    // average number and the block start in seconds (offset divided by the rate).
                    // The time, frequency, time-block, autospectrum and FRF arrays are sent; the
                    // null arguments leave the other result kinds empty.
                    this.equalizationProcessing.Processing(dataBlock);
                    // Send average results to form
                    OnAverageUpdated(currentAverage, equalizationSettings.AnalysisFFTSettings.Averages);
                    OnMultiSIMOFFTProcessingResultsUpdated(currentAverage, equalizationSettings.AnalysisFFTSettings.Averages, (offset / deviceCapabilities.SampleRate),
                                                            0, this.equalizationProcessing.TimeAxis.ToArray(),
                                                            this.equalizationProcessing.FrequencyAxis.ToArray(), this.equalizationProcessing.TimeBlock.ToArray(), this.equalizationProcessing.AutoSpectrum.ToArray(),
                                                            null, null, null, this.equalizationProcessing.Frf.ToArray(), null);
                }
                waveFileReader.Close();
                waveFileReader.Dispose();
                waveFileReader = null;

                // Calc main lobe
                List<double> frequencies = new List<double>();
                List<double> real = new List<double>();
                List<double> imag = new List<double>();
                List<double> autoSpectrum1 = new List<double>();
                List<double> autoSpectrum2 = new List<double>();

                // Every case copies the same data, so the lists do not depend on signal type:
                // column 0 of the FRF split into real and imaginary parts, plus both autospectrum
                // columns. autoSpectrum1 thus holds the recording's spectrum and autoSpectrum2 the
                // generator's.
                switch (this.OutputChannels[ouchanidx - 1].SignalType)
                {
                    case GeneratorSignalType.White:
                    case GeneratorSignalType.Pink:
                        for (int i = 0; i < this.equalizationProcessing.FrequencyAxis.Count; i++)
                        {
                            frequencies.Add(this.equalizationProcessing.FrequencyAxis[i]);
                            real.Add(this.equalizationProcessing.Frf.Column(0).Real()[i]);
                            imag.Add(this.equalizationProcessing.Frf.Column(0).Imaginary()[i]);
                            autoSpectrum1.Add(this.equalizationProcessing.AutoSpectrum.Column(0)[i]);
                            autoSpectrum2.Add(this.equalizationProcessing.AutoSpectrum.Column(1)[i]);
                        }
                        break;
                    case GeneratorSignalType.Sweep:
                        for (int i = 0; i < this.equalizationProcessing.FrequencyAxis.Count; i++)
                        {
                            frequencies.Add(this.equalizationProcessing.FrequencyAxis[i]);
                            real.Add(this.equalizationProcessing.Frf.Column(0).Real()[i]);
                            imag.Add(this.equalizationProcessing.Frf.Column(0).Imaginary()[i]);
                            autoSpectrum1.Add(this.equalizationProcessing.AutoSpectrum.Column(0)[i]);
                            autoSpectrum2.Add(this.equalizationProcessing.AutoSpectrum.Column(1)[i]);
                        }
                        break;
                    case GeneratorSignalType.WaveformStreaming:
                        for (int i = 0; i < this.equalizationProcessing.FrequencyAxis.Count; i++)
                        {
                            frequencies.Add(this.equalizationProcessing.FrequencyAxis[i]);
                            real.Add(this.equalizationProcessing.Frf.Column(0).Real()[i]);
                            imag.Add(this.equalizationProcessing.Frf.Column(0).Imaginary()[i]);
                            autoSpectrum1.Add(this.equalizationProcessing.AutoSpectrum.Column(0)[i]);
                            autoSpectrum2.Add(this.equalizationProcessing.AutoSpectrum.Column(1)[i]);
                        }
                        break;
                    default:
                        for (int i = 0; i < this.equalizationProcessing.FrequencyAxis.Count; i++)
                        {
                            frequencies.Add(this.equalizationProcessing.FrequencyAxis[i]);
                            real.Add(this.equalizationProcessing.Frf.Column(0).Real()[i]);
                            imag.Add(this.equalizationProcessing.Frf.Column(0).Imaginary()[i]);
                            autoSpectrum1.Add(this.equalizationProcessing.AutoSpectrum.Column(0)[i]);
                            autoSpectrum2.Add(this.equalizationProcessing.AutoSpectrum.Column(1)[i]);
                        }
                        break;
                }

                // Entry 0 is named after the output channel and carries the generator spectrum
                // (autoSpectrum2). Entry 1 is named after the input channel and carries the
                // recording's spectrum (autoSpectrum1).
                AutoSpectrumData[] autoSpectrumData = new AutoSpectrumData[2];
                autoSpectrumData[0] = new AutoSpectrumData(this.OutputChannels[ouchanidx - 1].Name, frequencies.ToArray());
                autoSpectrumData[0].Comment1 = "Output Channel Equalization";
                // Unit labels come from the sensitivity units. '/V' is removed from the output
                // unit and 'mV/' from the input unit, '²' becomes '^2', and a unit containing '/'
                // is wrapped in parentheses before squaring. Example: 'm/s²/V' becomes '(m/s^2)',
                // giving 'Autospectrum - Power [(m/s^2)^2]'; 'mV/Pa' becomes 'Pa', giving
                // '[Pa^2]'.
                string unit = this.OutputChannels[ouchanidx - 1].SensitivityUnit.Replace("/V", "");
                unit = unit.Replace("²", "^2");
                if (unit.Contains("/") && !unit.StartsWith("(") && !unit.EndsWith(")")) unit = "(" + unit + ")";
                autoSpectrumData[0].Comment2 = "Autospectrum - Power [" + unit + "^2]";
                autoSpectrumData[0].Amplitude = autoSpectrum2.ToArray();
                autoSpectrumData[1] = new AutoSpectrumData(this.InputChannels[inchanidx - 1].Name, frequencies.ToArray());
                autoSpectrumData[1].Comment1 = "Output Channel Equalization";
                unit = this.InputChannels[inchanidx - 1].SensitivityUnit.Replace("mV/", "");
                unit = unit.Replace("²", "^2");
                if (unit.Contains("/") && !unit.StartsWith("(") && !unit.EndsWith(")")) unit = "(" + unit + ")";
                autoSpectrumData[1].Comment2 = "Autospectrum - Power [" + unit + "^2]";
                autoSpectrumData[1].Amplitude = autoSpectrum1.ToArray();

                // The FRF is named 'output name - input name' and takes the frequency axis plus
                // the real and imaginary parts gathered above. This name also appears in every
                // result file name written below.
                FRFData fRFData = new FRFData(this.OutputChannels[ouchanidx - 1].Name + " - " + this.InputChannels[inchanidx - 1].Name, frequencies.ToArray(), real.ToArray(), imag.ToArray());
                fRFData.Comment1 = "Output Channel Equalization";
                fRFData.Comment2 = " EQ FRF - " + this.OutputChannels[ouchanidx - 1].SignalType.ToString();
                string unitOut = this.OutputChannels[ouchanidx - 1].SensitivityUnit.Replace("/V", "");
                unitOut = unitOut.Replace("²", "^2");
                if (unitOut.Contains("/") && !unitOut.StartsWith("(") && !unitOut.EndsWith(")")) unitOut = "(" + unitOut + ")";
                string unitIn = this.InputChannels[inchanidx - 1].SensitivityUnit.Replace("mV/", "");
                unitIn = unitIn.Replace("²", "^2");
                if (unitIn.Contains("/") && !unitIn.StartsWith("(") && !unitIn.EndsWith(")")) unitIn = "(" + unitIn + ")";
                // Comment2 records the generator settings for the signal type. The level in dB is
                // 20·log10(Level / dBRef): Level 1 with dBRef 0.000001 gives 120.00 dB. The
                // streaming case records only the file name and level, without frequency range or
                // scaling frequency.
                switch (this.OutputChannels[ouchanidx - 1].SignalType)
                {
                    case GeneratorSignalType.White:
                    case GeneratorSignalType.Pink:
                        double gain = 20 * Math.Log10(this.OutputChannels[ouchanidx - 1].Random.Level / this.OutputChannels[ouchanidx - 1].dBRef);
                        fRFData.Comment2 = fRFData.Comment2 + " - Level: " + this.OutputChannels[ouchanidx - 1].Random.Level.ToString() + " " + unitOut + " rms - " +
                                                gain.ToString("0.00") + " dB rms (" + this.OutputChannels[ouchanidx - 1].dBRef.ToString() + " " + unitOut + ")";
                        fRFData.Comment2 = fRFData.Comment2 + " - Frequency range: " + equalizationSettings.FrequencyStart.ToString() + " Hz - " + equalizationSettings.FrequencyEnd.ToString() + " Hz";
                        fRFData.Comment2 = fRFData.Comment2 + " - Duration: " + this.OutputChannels[ouchanidx - 1].Random.Duration.ToString() + " s";
                        fRFData.Comment2 = fRFData.Comment2 + " - Scaling frequency: " + equalizationSettings.ReferenceFrequency.ToString() + " Hz";
                        break;
                    case GeneratorSignalType.Sweep:
                        gain = 20 * Math.Log10(this.OutputChannels[ouchanidx - 1].SweepSine.Level / this.OutputChannels[ouchanidx - 1].dBRef);
                        fRFData.Comment2 = fRFData.Comment2 + " - Level: " + this.OutputChannels[ouchanidx - 1].SweepSine.Level.ToString() + " " + unitOut + " rms - " +
                                                gain.ToString("0.00") + " dB rms (" + this.OutputChannels[ouchanidx - 1].dBRef.ToString() + " " + unitOut + ")";
                        fRFData.Comment2 = fRFData.Comment2 + " - Frequency range: " + equalizationSettings.FrequencyStart.ToString() + " Hz - " + equalizationSettings.FrequencyEnd.ToString() + " Hz";
                        fRFData.Comment2 = fRFData.Comment2 + " - Sweep mode: " + this.OutputChannels[ouchanidx - 1].SweepSine.SweepMode.ToString();
                        fRFData.Comment2 = fRFData.Comment2 + " - Duration: " + this.OutputChannels[ouchanidx - 1].SweepSine.SweepTime.ToString() + " s";
                        fRFData.Comment2 = fRFData.Comment2 + " - Scaling frequency: " + equalizationSettings.ReferenceFrequency.ToString() + " Hz";
                        break;
                    case GeneratorSignalType.Step:
                        gain = 20 * Math.Log10(this.OutputChannels[ouchanidx - 1].StepSine.Level / this.OutputChannels[ouchanidx - 1].dBRef);
                        fRFData.Comment2 = fRFData.Comment2 + " - Level: " + this.OutputChannels[ouchanidx - 1].StepSine.Level.ToString() + " " + unitOut + " rms - " +
                                                gain.ToString("0.00") + " dB rms (" + this.OutputChannels[ouchanidx - 1].dBRef.ToString() + " " + unitOut + ")";
                        fRFData.Comment2 = fRFData.Comment2 + " - Frequency range: " + equalizationSettings.FrequencyStart.ToString() + " Hz - " + equalizationSettings.FrequencyEnd.ToString() + " Hz";
                        fRFData.Comment2 = fRFData.Comment2 + " - Resolution: " + this.OutputChannels[ouchanidx - 1].StepSine.ResolutionType.ToString();
                        // With a user-defined resolution, the step mode sets the unit of the
                        // increment (Hz, steps per decade or steps per octave) and the settling
                        // periods are added. Any other resolution records minimum cycles and
                        // minimum duration instead.
                        if (this.OutputChannels[ouchanidx - 1].StepSine.ResolutionType == StepSineResolutionType.UserDefined)
                        {
                            fRFData.Comment2 = fRFData.Comment2 + " - Step mode: " + this.OutputChannels[ouchanidx - 1].StepSine.StepMode.ToString();
                            switch (this.OutputChannels[ouchanidx - 1].StepSine.StepMode)
                            {
                                case ScanningModeType.Linear:
                                    fRFData.Comment2 = fRFData.Comment2 + " - Step increment: " + this.OutputChannels[ouchanidx - 1].StepSine.StepIncrement.ToString() + " Hz";
                                    break;
                                case ScanningModeType.Logarithmic:
                                    fRFData.Comment2 = fRFData.Comment2 + " - Step increment: " + this.OutputChannels[ouchanidx - 1].StepSine.StepIncrement.ToString() + " steps/decade";
                                    break;
                                case ScanningModeType.Octaves:
                                    fRFData.Comment2 = fRFData.Comment2 + " - Step increment: " + this.OutputChannels[ouchanidx - 1].StepSine.StepIncrement.ToString() + " steps/octave";
                                    break;
                            }
                            fRFData.Comment2 = fRFData.Comment2 + " - Settling periods: " + this.OutputChannels[ouchanidx - 1].StepSine.SettlingPeriods.ToString();
                        }
                        else
                        {
                            fRFData.Comment2 = fRFData.Comment2 + " - Min cycles: " + this.OutputChannels[ouchanidx - 1].StepSine.MinCycles.ToString();
                            fRFData.Comment2 = fRFData.Comment2 + " - Min duration: " + this.OutputChannels[ouchanidx - 1].StepSine.MinDuration.ToString() + " s";
                        }
                        fRFData.Comment2 = fRFData.Comment2 + " - Scaling frequency: " + equalizationSettings.ReferenceFrequency.ToString() + " Hz";
                        break;
                    case GeneratorSignalType.WaveformStreaming:
                        gain = 20 * Math.Log10(this.OutputChannels[ouchanidx - 1].WaveformStreaming.Level / this.OutputChannels[ouchanidx - 1].dBRef);
                        fRFData.Comment2 = fRFData.Comment2 + " - File: " + this.OutputChannels[ouchanidx - 1].WaveformStreaming.Filename;
                        fRFData.Comment2 = fRFData.Comment2 + " - Level: " + this.OutputChannels[ouchanidx - 1].WaveformStreaming.Level.ToString() + " " + unitOut + " rms - " +
                                                gain.ToString("0.00") + " dB rms (" + this.OutputChannels[ouchanidx - 1].dBRef.ToString() + " " + unitOut + ")";
                        break;
                }
                // Amplitude and phase are taken here and taken again after any scaling, so the CSV
                // export always writes values that agree with the stored Real and Imaginary parts.
                double[] amplitude = fRFData.GetAmplitude();
                double[] phase = fRFData.GetPhase(true);
                // EQ Scale to referenceFrequency
                if (equalizationSettings.ReferenceFrequency != -1 && equalizationSettings.ReferenceFrequency > 0)
                {
                    // Scaling runs only for a positive ReferenceFrequency. The bins at or below it
                    // and at or above it are located, and the FRF amplitude at the reference is
                    // interpolated between them. Both real and imaginary parts are then divided by
                    // that value, so the amplitude there becomes 1 and the phase is unchanged.
                    // Example: bins at 995 Hz and 1005 Hz with amplitudes 2 and 4 give 3 at 1000
                    // Hz, and every bin is divided by 3. The reference must lie within the
                    // frequency axis for both lookups to find a bin.
                    double division = frequencies.Last(x => x <= equalizationSettings.ReferenceFrequency);
                    int index = Array.IndexOf(frequencies.ToArray(), division);

                    double divisionB = frequencies.First(x => x >= equalizationSettings.ReferenceFrequency);
                    int indexB = Array.IndexOf(frequencies.ToArray(), divisionB);
                    double minValue = 0;
                    if (division == equalizationSettings.ReferenceFrequency) minValue = (amplitude[index]);
                    else
                    {
                        double iAmp = amplitude[index];
                        double eAmp = amplitude[indexB];
                        // This is the straight line through (division, iAmp) and (divisionB,
                        // eAmp), evaluated at the reference frequency. It is used only when the
                        // reference falls between bins; equal bins would make the denominator
                        // zero.
                        minValue = (((eAmp - iAmp) / (divisionB - division)) * equalizationSettings.ReferenceFrequency) + (((iAmp * divisionB) - (eAmp * division)) / (divisionB - division));
                    }
                    for (int i = 0; i < frequencies.Count; i++)
                    {
                        fRFData.Real[i] = fRFData.Real[i] / minValue;
                        fRFData.Imaginary[i] = fRFData.Imaginary[i] / minValue;
                    }
                    amplitude = fRFData.GetAmplitude();
                    phase = fRFData.GetPhase(true);
                }
                // Listeners receive a frequencies-by-2 matrix whose columns follow
                // autoSpectrumData (generator spectrum first) and a one-column complex matrix
                // holding the scaled FRF. The FRF column is filled only on the first pass, when t
                // is 0.
                double[,] autoSpectraData = new double[frequencies.Count, autoSpectrumData.Length];
                Complex[,] fRFComplexData = new Complex[frequencies.Count, 1];
                for (int t = 0; t < autoSpectrumData.Length; t++)
                {
                    for (int i = 0; i < frequencies.Count; i++)
                    {
                        autoSpectraData[i, t] = autoSpectrumData[t].Amplitude[i];
                        if (t == 0)
                        {
                            fRFComplexData[i, t] = new Complex(fRFData.Real[i], fRFData.Imaginary[i]);
                        }
                    }
                }
                OnTestResultsAvailable(frequencies.ToArray(), autoSpectraData, 
                                        null, null, fRFComplexData, null);

                // Save results in a file
                // ----------------------
                saveTo = applicationSettings.DataFolder;
                // The data folder is created if it is missing. Every file from this run uses one
                // timestamp taken here, formatted 'yyyy.MM.dd - HH.mm.ss', so the spectra and FRF
                // files share a name stem.
                if (!Directory.Exists(saveTo)) Directory.CreateDirectory(saveTo);
                DateTime result = DateTime.Now;
                switch (equalizationSettings.ResultFileFormatType)
                {
                    // XML output writes the spectra array and the FRF object as two separate
                    // files. Unless verify is set, the FRF file name, without its folder, becomes
                    // the channel's EQFile.
                    case ResultFileFormatTypes.XML:
                        // Spectra data
                        s = new XmlSerializer(typeof(AutoSpectrumData[]));
                        using (StreamWriter writer = new StreamWriter(applicationSettings.DataFolder + "\\Output Channel Equalization - " + result.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + fRFData.Name + " - Equalization Spectra.xml", false))
                        {
                            s.Serialize(writer, autoSpectrumData);
                        }
                        // FRF data
                        s = new XmlSerializer(typeof(FRFData));
                        using (StreamWriter writer = new StreamWriter(applicationSettings.DataFolder + "\\Output Channel Equalization - " + result.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + fRFData.Name + " - Equalization FRF.xml", false))
                        {
                            s.Serialize(writer, fRFData);
                        }
                        if (!verify) this.OutputChannels[ouchanidx - 1].EQFile = "Output Channel Equalization - " + result.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + fRFData.Name + " - Equalization FRF.xml";
                        break;
                    // The CSV spectra file has three header rows (names, Comment1, Comment2), a
                    // blank line, and a column header whose units are cut back out of Comment2,
                    // followed by one row per frequency. Example: Comment2 'Autospectrum - Power
                    // [Pa^2]' yields the header 'Amplitude [Pa^2]'.
                    case ResultFileFormatTypes.CSV:
                        string unitDisplacementCSV = unitOut;
                        string unitCurrentCSV = unitIn;
                        // Spectra data
                        string lines = "";
                        StreamWriter file = new StreamWriter(applicationSettings.DataFolder + "\\Output Channel Equalization - " + result.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + fRFData.Name + " - Equalization Spectra.csv");
                        lines = "Name";
                        for (int i = 0; i < autoSpectrumData.Length; i++)
                        {
                            lines = lines + "," + autoSpectrumData[i].Name;
                        }
                        file.WriteLine(lines);
                        lines = "Comment1";
                        for (int i = 0; i < autoSpectrumData.Length; i++)
                        {
                            lines = lines + "," + autoSpectrumData[i].Comment1;
                        }
                        file.WriteLine(lines);
                        lines = "Comment2";
                        for (int i = 0; i < autoSpectrumData.Length; i++)
                        {
                            lines = lines + "," + autoSpectrumData[i].Comment2;
                        }
                        file.WriteLine(lines);
                        file.WriteLine();
                        lines = "Frequency [Hz]";
                        for (int i = 0; i < autoSpectrumData.Length; i++)
                        {
                            string unitExtracted = autoSpectrumData[i].Comment2.Replace("Autospectrum - Power [", "").Replace("]", "");
                            lines = lines + ",Amplitude [" + unitExtracted + "]";
                        }
                        file.WriteLine(lines);
                        for (int j = 0; j < frequencies.Count; j++)
                        {
                            lines = frequencies[j].ToString();
                            for (int i = 0; i < autoSpectrumData.Length; i++)
                            {
                                lines = lines + "," + autoSpectrumData[i].Amplitude[j].ToString();
                            }
                            file.WriteLine(lines);
                        }
                        file.Flush();
                        file.Close();
                        file = null;
                        // FRF data
                        file = new StreamWriter(applicationSettings.DataFolder + "\\Output Channel Equalization - " + result.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + fRFData.Name + " - Equalization FRF.csv");
                        // The FRF CSV gives real, imaginary and amplitude in output unit over
                        // input unit, for example '(m/s^2)/Pa'. It then writes one row per bin
                        // with frequency, real, imaginary, amplitude and phase, all taken from the
                        // scaled FRF.
                        file.WriteLine("Name," + fRFData.Name);
                        file.WriteLine("Comment1," + fRFData.Comment1);
                        file.WriteLine("Comment2," + fRFData.Comment2);
                        file.WriteLine();
                        file.WriteLine("Frequency [Hz],Real [" + unitDisplacementCSV + "/" + unitCurrentCSV +
                                                      "],Imaginary [" + unitDisplacementCSV + "/" + unitCurrentCSV +
                                                      "],Amplitude [" + unitDisplacementCSV + "/" + unitCurrentCSV +
                                                      "],Phase [degrees]");
                        for (int i = 0; i < frequencies.Count; i++)
                        {
                            lines = frequencies[i].ToString() + ",";
                            lines = lines + fRFData.Real[i].ToString() + ",";
                            lines = lines + fRFData.Imaginary[i].ToString() + ",";
                            lines = lines + amplitude[i].ToString() + ",";
                            lines += phase[i].ToString();
                            file.WriteLine(lines);
                        }
                        file.Flush();
                        file.Close();
                        file = null;
                        if (!verify) this.OutputChannels[ouchanidx - 1].EQFile = "Output Channel Equalization - " + result.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + fRFData.Name + " - Equalization FRF.csv";
                        break;
                    // For MATLAB output, the frequency vector for each path is written with false
                    // as the last argument, and each later array for the same path with true.
                    // Spectra are stored as 'data_' plus the channel name with spaces replaced by
                    // underscores, for example 'data_Output_1'. The FRF file holds 'frequency',
                    // 'real' and 'imag' from the scaled FRF.
                    case ResultFileFormatTypes.MATLAB:
                        // Spectra data
                        Export.MatlabBinaryArray(frequencies.ToArray(), "frequency", applicationSettings.DataFolder + "\\Output Channel Equalization - " + result.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + fRFData.Name + " - Equalization Spectra.mat", false);
                        for (int i = 0; i < autoSpectrumData.Length; i++)
                        {
                            Export.MatlabBinaryArray(autoSpectrumData[i].Amplitude, "data_" + autoSpectrumData[i].Name.Replace(" ", "_"), applicationSettings.DataFolder + "\\Output Channel Equalization - " + result.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + fRFData.Name + " - Equalization Spectra.mat", true);
                        }
                        // FRF data
                        var complex = Vector<Complex>.Build.Dense(frequencies.Count);
                        for (int i = 0; i < frequencies.Count; i++)
                        {
                            complex[i] = new Complex(fRFData.Real[i], fRFData.Imaginary[i]);
                        }
                        Export.MatlabBinaryArray(fRFData.Frequencies, "frequency", applicationSettings.DataFolder + "\\Output Channel Equalization - " + result.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + fRFData.Name + " - Equalization FRF.mat", false);
                        Export.MatlabBinaryArray(complex.Real(), "real", applicationSettings.DataFolder + "\\Output Channel Equalization - " + result.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + fRFData.Name + " - Equalization FRF.mat", true);
                        Export.MatlabBinaryArray(complex.Imaginary(), "imag", applicationSettings.DataFolder + "\\Output Channel Equalization - " + result.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + fRFData.Name + " - Equalization FRF.mat", true);
                        if (!verify) this.OutputChannels[ouchanidx - 1].EQFile = "Output Channel Equalization - " + result.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + fRFData.Name + " - Equalization FRF.mat";
                        break;
                }
            }
            else
            {
                // Recorded signals frequency profile
                FrequencyProfile frequencyProfile = null;
                // The stepped sine profile is read from beside the generator's wave file, at the
                // path formed by replacing '.wav' with ' - Frequency Profile.xml'. Each step's
                // frequency and its SampleStart and SampleEnd drive the segmentation below.
                if (File.Exists(generators[ouchanidx - 1].result.Replace(".wav", " - Frequency Profile.xml")))
                {
                    XmlSerializer deserializer = new XmlSerializer(typeof(FrequencyProfile));
                    using (StreamReader reader = new StreamReader(generators[ouchanidx - 1].result.Replace(".wav", " - Frequency Profile.xml")))
                    {
                        frequencyProfile = deserializer.Deserialize(reader) as FrequencyProfile;
                    }
                }
                // Calculate main line only on each sweep step
                double[] extractedFrequencies = new double[frequencyProfile.FrequencySteps.Count];
                // The per-step arrays are sized by the number of steps, so each result index
                // equals its step index. A step whose sample count comes out zero or negative is
                // skipped, and its complex entries keep their default value of zero.
                Complex[] cxes1 = new Complex[frequencyProfile.FrequencySteps.Count];
                Complex[] cxes2 = new Complex[frequencyProfile.FrequencySteps.Count];
                Complex[,] cxes3 = new Complex[frequencyProfile.FrequencySteps.Count, 2];
                for (int i = 0; i < frequencyProfile.FrequencySteps.Count; i++)
                {
                    FrequencyStep frequencyStep = frequencyProfile.FrequencySteps[i];

                    // Frequencies
                    extractedFrequencies[i] = frequencyStep.Frequency;
                    this.OnFrequencyUpdated(extractedFrequencies[i], i + 1, frequencyProfile.FrequencySteps.Count);

                    // Numbers
                    int n = 0;
                    // The last step runs to the end of the pair file, minus one period of its
                    // frequency and one more sample. Example: at 48000 Hz and 1000 Hz a period is
                    // 48 samples, so with 480000 frames and a start of 470000, n is 9951; the
                    // even-length rule then trims it to 9950. Other steps use their inclusive
                    // range, SampleEnd − SampleStart + 1.
                    if (i == frequencyProfile.FrequencySteps.Count - 1)
                    {
                        n = (int)samples - frequencyStep.SampleStart - (int)(deviceCapabilities.SampleRate / extractedFrequencies[i]) - 1; // Remove undesired values
                    }
                    else
                    {
                        n = frequencyStep.SampleEnd - frequencyStep.SampleStart + 1;
                    }

                    if (n % 2 != 0) n--;

                    if (n > 0)
                    {

                        // Read data
                        var dataBlock = Matrix<double>.Build.Dense(n, 2);
                        float[] floats = new float[2 * n];
                        // Seeking uses 8 bytes per frame in the pair file. The 2n floats read are
                        // split by parity as in the FFT path: recording into column 0, scaled
                        // generator into column 1.
                        waveFileReader.Position = 8 * frequencyStep.SampleStart;
                        mxstreamIn.Read(floats, 0, 2 * n);
                        for (int j = 0; j < 2 * n; j++)
                        {
                            int r = j % 2;
                            int c = j / 2;
                            dataBlock[c, r] = (double)floats[j];
                        }

                        // Calculate main line
                        // when the Y variable does not fit with the multiplication between V and b
                        // x = ((V' * V)^(-1)) * (V' * Y)
                        var V = Matrix<double>.Build.Dense(n, 2);
                        // Each column is fitted by least squares to a·cos(ωr) + b·sin(ωr), where ω
                        // is 2π times the step frequency divided by the sample rate and r counts
                        // samples from the step's start. Solving the normal equations (VᵀV)⁻¹VᵀY
                        // gives a and b, stored as the complex value a + ib. Example: a column
                        // exactly equal to 0.5·cos(ωr) yields 0.5 + 0i. Both columns of one step
                        // share the same time origin.
                        var bb = Matrix<double>.Build.Dense(2, 1);
                        for (int r = 0; r < n; r++)
                        {
                            V[r, 0] = Math.Cos(2 * Math.PI * extractedFrequencies[i] * r / deviceCapabilities.SampleRate); // 2 columns with sine and cosines
                            V[r, 1] = Math.Sin(2 * Math.PI * extractedFrequencies[i] * r / deviceCapabilities.SampleRate);
                        }

                        // Obtain coeficients
                        bb = (V.Transpose() * V).Inverse() * (V.Transpose() * dataBlock.Column(0).ToColumnMatrix());
                        // cxes1 collects the recording's coefficients and cxes2 the generator's,
                        // following the pair file's column order. cxes3 holds both side by side
                        // for display.
                        cxes1[i] = new Complex(bb[0, 0], bb[1, 0]);

                        bb = (V.Transpose() * V).Inverse() * (V.Transpose() * dataBlock.Column(1).ToColumnMatrix());
                        cxes2[i] = new Complex(bb[0, 0], bb[1, 0]);

                        cxes3[i, 0] = cxes1[i];
                        cxes3[i, 1] = cxes2[i];

                        // Listeners get the full arrays after each processed step; entries for
                        // steps not yet reached are still zero.
                        this.OnHarmonicEstimatorProcessingResultsUpdated(extractedFrequencies, cxes3);
                    }
                }

                // Auto spectra
                double[] autoSpectrum1 = SignalProcessing.Library.AutoSpectrum.CalculateBasedOnHarmonic(cxes1);
                // Spectra and FRF are computed from the per-step coefficients: an autospectrum for
                // each column, the cross spectrum of recording with generator, and Calculate_H1
                // given that cross spectrum and the recording's autospectrum.
                double[] autoSpectrum2 = SignalProcessing.Library.AutoSpectrum.CalculateBasedOnHarmonic(cxes2);

                // CS12
                Complex[] cs12 = CrossSpectrum.CalculateBasedOnHarmonic(cxes1, cxes2);

                // FRF            
                Complex[] frf1 = SignalProcessing.Library.FRF.Calculate_H1(cs12, autoSpectrum1);

                // The complex FRF is split into parallel real and imaginary arrays because FRFData
                // takes them separately.
                double[] frf1Real = new double[frequencyProfile.FrequencySteps.Count];
                double[] frf1Imag = new double[frequencyProfile.FrequencySteps.Count];

                for (int i = 0; i < frequencyProfile.FrequencySteps.Count; i++)
                {
                    frf1Real[i] = frf1[i].Real;
                    frf1Imag[i] = frf1[i].Imaginary;
                }

                // Close stream
                waveFileReader.Close();
                waveFileReader.Dispose();
                waveFileReader = null;

                // Display data
                // ------------

                AutoSpectrumData[] autoSpectrumData = new AutoSpectrumData[2];
                // As in the FFT path, entry 0 is named after the output channel but holds the
                // generator's autospectrum (from cxes2), and entry 1 is named after the input
                // channel and holds the recording's.
                autoSpectrumData[0] = new AutoSpectrumData(this.OutputChannels[ouchanidx - 1].Name, extractedFrequencies.ToArray());
                autoSpectrumData[0].Comment1 = "Output Channel Equalization";
                string unit = this.OutputChannels[ouchanidx - 1].SensitivityUnit.Replace("/V", "");
                unit = unit.Replace("²", "^2");
                if (unit.Contains("/") && !unit.StartsWith("(") && !unit.EndsWith(")")) unit = "(" + unit + ")";
                autoSpectrumData[0].Comment2 = "Autospectrum - Power [" + unit + "^2]";
                autoSpectrumData[0].Amplitude = autoSpectrum2;
                autoSpectrumData[1] = new AutoSpectrumData(this.InputChannels[inchanidx - 1].Name, extractedFrequencies.ToArray());
                autoSpectrumData[1].Comment1 = "Output Channel Equalization";
                unit = this.InputChannels[inchanidx - 1].SensitivityUnit.Replace("mV/", "");
                unit = unit.Replace("²", "^2");
                if (unit.Contains("/") && !unit.StartsWith("(") && !unit.EndsWith(")")) unit = "(" + unit + ")";
                autoSpectrumData[1].Comment2 = "Autospectrum - Power [" + unit + "^2]";
                autoSpectrumData[1].Amplitude = autoSpectrum1;

                // The FRF's frequency axis is the list of step frequencies in profile order, not a
                // uniform FFT grid.
                FRFData fRFData = new FRFData(this.OutputChannels[ouchanidx - 1].Name + " - " + this.InputChannels[inchanidx - 1].Name, extractedFrequencies, frf1Real, frf1Imag);
                fRFData.Comment1 = "Output Channel Equalization";
                fRFData.Comment2 = "EQ FRF - " + this.OutputChannels[ouchanidx - 1].SignalType.ToString();
                string unitOut = this.OutputChannels[ouchanidx - 1].SensitivityUnit.Replace("/V", "");
                unitOut = unitOut.Replace("²", "^2");
                if (unitOut.Contains("/") && !unitOut.StartsWith("(") && !unitOut.EndsWith(")")) unitOut = "(" + unitOut + ")";
                string unitIn = this.InputChannels[inchanidx - 1].SensitivityUnit.Replace("mV/", "");
                unitIn = unitIn.Replace("²", "^2");
                if (unitIn.Contains("/") && !unitIn.StartsWith("(") && !unitIn.EndsWith(")")) unitIn = "(" + unitIn + ")";
                // This branch runs only for stepped sines, so the Step case is the one that adds
                // text to Comment2 here.
                switch (this.OutputChannels[ouchanidx - 1].SignalType)
                {
                    case GeneratorSignalType.White:
                    case GeneratorSignalType.Pink:
                        double gain = 20 * Math.Log10(this.OutputChannels[ouchanidx - 1].Random.Level / this.OutputChannels[ouchanidx - 1].dBRef);
                        fRFData.Comment2 = fRFData.Comment2 + " - Level: " + this.OutputChannels[ouchanidx - 1].Random.Level.ToString() + " " + unitOut + " rms - " +
                                                gain.ToString("0.00") + " dB rms (" + this.OutputChannels[ouchanidx - 1].dBRef.ToString() + " " + unitOut + ")";
                        fRFData.Comment2 = fRFData.Comment2 + " - Frequency range: " + equalizationSettings.FrequencyStart.ToString() + " Hz - " + equalizationSettings.FrequencyEnd.ToString() + " Hz";
                        fRFData.Comment2 = fRFData.Comment2 + " - Duration: " + this.OutputChannels[ouchanidx - 1].Random.Duration.ToString() + " s";
                        fRFData.Comment2 = fRFData.Comment2 + " - Scaling frequency: " + equalizationSettings.ReferenceFrequency.ToString() + " Hz";
                        break;
                    case GeneratorSignalType.Sweep:
                        gain = 20 * Math.Log10(this.OutputChannels[ouchanidx - 1].SweepSine.Level / this.OutputChannels[ouchanidx - 1].dBRef);
                        fRFData.Comment2 = fRFData.Comment2 + " - Level: " + this.OutputChannels[ouchanidx - 1].SweepSine.Level.ToString() + " " + unitOut + " rms - " +
                                                gain.ToString("0.00") + " dB rms (" + this.OutputChannels[ouchanidx - 1].dBRef.ToString() + " " + unitOut + ")";
                        fRFData.Comment2 = fRFData.Comment2 + " - Frequency range: " + equalizationSettings.FrequencyStart.ToString() + " Hz - " + equalizationSettings.FrequencyEnd.ToString() + " Hz";
                        fRFData.Comment2 = fRFData.Comment2 + " - Sweep mode: " + this.OutputChannels[ouchanidx - 1].SweepSine.SweepMode.ToString();
                        fRFData.Comment2 = fRFData.Comment2 + " - Duration: " + this.OutputChannels[ouchanidx - 1].SweepSine.SweepTime.ToString() + " s";
                        fRFData.Comment2 = fRFData.Comment2 + " - Scaling frequency: " + equalizationSettings.ReferenceFrequency.ToString() + " Hz";
                        break;
                    case GeneratorSignalType.Step:
                        gain = 20 * Math.Log10(this.OutputChannels[ouchanidx - 1].StepSine.Level / this.OutputChannels[ouchanidx - 1].dBRef);
                        fRFData.Comment2 = fRFData.Comment2 + " - Level: " + this.OutputChannels[ouchanidx - 1].StepSine.Level.ToString() + " " + unitOut + " rms - " +
                                                gain.ToString("0.00") + " dB rms (" + this.OutputChannels[ouchanidx - 1].dBRef.ToString() + " " + unitOut + ")";
                        fRFData.Comment2 = fRFData.Comment2 + " - Frequency range: " + equalizationSettings.FrequencyStart.ToString() + " Hz - " + equalizationSettings.FrequencyEnd.ToString() + " Hz";
                        fRFData.Comment2 = fRFData.Comment2 + " - Resolution: " + this.OutputChannels[ouchanidx - 1].StepSine.ResolutionType.ToString();
                        if (this.OutputChannels[ouchanidx - 1].StepSine.ResolutionType == StepSineResolutionType.UserDefined)
                        {
                            fRFData.Comment2 = fRFData.Comment2 + " - Step mode: " + this.OutputChannels[ouchanidx - 1].StepSine.StepMode.ToString();
                            switch (this.OutputChannels[ouchanidx - 1].StepSine.StepMode)
                            {
                                case ScanningModeType.Linear:
                                    fRFData.Comment2 = fRFData.Comment2 + " - Step increment: " + this.OutputChannels[ouchanidx - 1].StepSine.StepIncrement.ToString() + " Hz";
                                    break;
                                case ScanningModeType.Logarithmic:
                                    fRFData.Comment2 = fRFData.Comment2 + " - Step increment: " + this.OutputChannels[ouchanidx - 1].StepSine.StepIncrement.ToString() + " steps/decade";
                                    break;
                                case ScanningModeType.Octaves:
                                    fRFData.Comment2 = fRFData.Comment2 + " - Step increment: " + this.OutputChannels[ouchanidx - 1].StepSine.StepIncrement.ToString() + " steps/octave";
                                    break;
                            }
                            fRFData.Comment2 = fRFData.Comment2 + " - Settling periods: " + this.OutputChannels[ouchanidx - 1].StepSine.SettlingPeriods.ToString();
                        }
                        else
                        {
                            fRFData.Comment2 = fRFData.Comment2 + " - Min cycles: " + this.OutputChannels[ouchanidx - 1].StepSine.MinCycles.ToString();
                            fRFData.Comment2 = fRFData.Comment2 + " - Min duration: " + this.OutputChannels[ouchanidx - 1].StepSine.MinDuration.ToString() + " s";
                        }
                        fRFData.Comment2 = fRFData.Comment2 + " - Scaling frequency: " + equalizationSettings.ReferenceFrequency.ToString() + " Hz";
                        break;
                    case GeneratorSignalType.WaveformStreaming:
                        break;
                }
                double[] amp = fRFData.GetAmplitude();
                double[] pha = fRFData.GetPhase(true);
                // EQ Scale to referenceFrequency
                if (equalizationSettings.ReferenceFrequency != -1 && equalizationSettings.ReferenceFrequency > 0)
                {
                    double a_division, b_division;
                    int a_index, b_index;
                    // Step frequencies may run downward, so the search for the two neighbouring
                    // steps is mirrored. The direction is judged from FrequencyStart and
                    // FrequencyEnd in the settings. For a rising range, a is the last step at or
                    // below the reference and b the first at or above. For a falling range, a is
                    // the last step at or above and b the first at or below. Example: steps 2000,
                    // 1000, 500 Hz with reference 800 give a = 1000 and b = 500.
                    if (equalizationSettings.FrequencyStart < equalizationSettings.FrequencyEnd)
                    {
                        a_division = extractedFrequencies.Last(x => x <= equalizationSettings.ReferenceFrequency);
                        a_index = Array.IndexOf(extractedFrequencies.ToArray(), a_division);

                        b_division = extractedFrequencies.First(x => x >= equalizationSettings.ReferenceFrequency);
                        b_index = Array.IndexOf(extractedFrequencies.ToArray(), b_division);
                    }
                    else
                    {
                        a_division = extractedFrequencies.Last(x => x >= equalizationSettings.ReferenceFrequency);
                        a_index = Array.IndexOf(extractedFrequencies.ToArray(), a_division);

                        b_division = extractedFrequencies.First(x => x <= equalizationSettings.ReferenceFrequency);
                        b_index = Array.IndexOf(extractedFrequencies.ToArray(), b_division);
                    }

                    double minValue = 0;
                    // An exact match uses the amplitude at that step directly. Otherwise the line
                    // through the two neighbouring steps is evaluated at the reference: 1000 Hz
                    // with amplitude 4 and 500 Hz with amplitude 2 give 3.2 at 800 Hz. Every step
                    // is then divided by that value.
                    if (a_division == equalizationSettings.ReferenceFrequency) minValue = (amp[a_index]);
                    else
                    {
                        double iAmp = amp[a_index];
                        double eAmp = amp[b_index];
                        minValue = (((eAmp - iAmp) / (b_division - a_division)) * equalizationSettings.ReferenceFrequency) + (((iAmp * b_division) - (eAmp * a_division)) / (b_division - a_division));
                    }
                    for (int i = 0; i < extractedFrequencies.Length; i++)
                    {
                        // Scaling Real and Imaginary parts of the complex FRF
                        fRFData.Real[i] = fRFData.Real[i] / minValue;
                        fRFData.Imaginary[i] = fRFData.Imaginary[i] / minValue;
                    }
                    amp = fRFData.GetAmplitude();
                    pha = fRFData.GetPhase(true);
                }
                // The results matrix and complex FRF are built as in the FFT path, but with one
                // row per step.
                double[,] autoSpectraData = new double[extractedFrequencies.Length, autoSpectrumData.Length];
                Complex[,] fRFComplexData = new Complex[extractedFrequencies.Length, 1];
                for (int t = 0; t < autoSpectrumData.Length; t++)
                {
                    for (int i = 0; i < extractedFrequencies.Length; i++)
                    {
                        autoSpectraData[i, t] = autoSpectrumData[t].Amplitude[i];
                        if (t == 0)
                        {
                            fRFComplexData[i, t] = new Complex(fRFData.Real[i], fRFData.Imaginary[i]);
                        }
                    }
                }
                OnTestResultsAvailable(extractedFrequencies, autoSpectraData,
                                        null, null, fRFComplexData, null);

                // Save results in a file
                // ----------------------
                saveTo = applicationSettings.DataFolder;
                if (!Directory.Exists(saveTo)) Directory.CreateDirectory(saveTo);
                DateTime result = DateTime.Now;
                // Saving follows the FFT path, with one shared timestamp and EQFile changed only
                // when verify is false.
                switch (equalizationSettings.ResultFileFormatType)
                {
                    case ResultFileFormatTypes.XML:
                        // Spectra data
                        XmlSerializer s = new XmlSerializer(typeof(AutoSpectrumData[]));
                        using (StreamWriter writer = new StreamWriter(applicationSettings.DataFolder + "\\Output Channel Equalization - " + result.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + fRFData.Name + " - Equalization Spectra.xml", false))
                        {
                            s.Serialize(writer, autoSpectrumData);
                        }
                        // FRF data
                        s = new XmlSerializer(typeof(FRFData));
                        using (StreamWriter writer = new StreamWriter(applicationSettings.DataFolder + "\\Output Channel Equalization - " + result.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + fRFData.Name + " - Equalization FRF.xml", false))
                        {
                            s.Serialize(writer, fRFData);
                        }
                        if (!verify) this.OutputChannels[ouchanidx - 1].EQFile = "Output Channel Equalization - " + result.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + fRFData.Name + " - Equalization FRF.xml";
                        break;
                    case ResultFileFormatTypes.CSV:
                        string unitDisplacementCSV = unitOut;
                        string unitCurrentCSV = unitIn;
                        // Spectra data
                        string lines = "";
                        StreamWriter file = new StreamWriter(applicationSettings.DataFolder + "\\Output Channel Equalization - " + result.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + fRFData.Name + " - Equalization Spectra.csv");
                        lines = "Name";
                        for (int i = 0; i < autoSpectrumData.Length; i++)
                        {
                            lines = lines + "," + autoSpectrumData[i].Name;
                        }
                        file.WriteLine(lines);
                        lines = "Comment1";
                        for (int i = 0; i < autoSpectrumData.Length; i++)
                        {
                            lines = lines + "," + autoSpectrumData[i].Comment1;
                        }
                        file.WriteLine(lines);
                        lines = "Comment2";
                        for (int i = 0; i < autoSpectrumData.Length; i++)
                        {
                            lines = lines + "," + autoSpectrumData[i].Comment2;
                        }
                        file.WriteLine(lines);
                        file.WriteLine();
                        lines = "Frequency [Hz]";
                        for (int i = 0; i < autoSpectrumData.Length; i++)
                        {
                            string unitExtracted = autoSpectrumData[i].Comment2.Replace("Autospectrum - Power [", "").Replace("]", "");
                            lines = lines + ",Amplitude [" + unitExtracted + "]";
                        }
                        file.WriteLine(lines);
                        for (int j = 0; j < extractedFrequencies.Length; j++)
                        {
                            lines = extractedFrequencies[j].ToString();
                            for (int i = 0; i < autoSpectrumData.Length; i++)
                            {
                                lines = lines + "," + autoSpectrumData[i].Amplitude[j].ToString();
                            }
                            file.WriteLine(lines);
                        }
                        file.Flush();
                        file.Close();
                        file = null;
                        // FRF data
                        file = new StreamWriter(applicationSettings.DataFolder + "\\Output Channel Equalization - " + result.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + fRFData.Name + " - Equalization FRF.csv");
                        file.WriteLine("Name," + fRFData.Name);
                        file.WriteLine("Comment1," + fRFData.Comment1);
                        file.WriteLine("Comment2," + fRFData.Comment2);
                        file.WriteLine();
                        file.WriteLine("Frequency [Hz],Real [" + unitDisplacementCSV + "/" + unitCurrentCSV +
                                                      "],Imaginary [" + unitDisplacementCSV + "/" + unitCurrentCSV +
                                                      "],Amplitude [" + unitDisplacementCSV + "/" + unitCurrentCSV +
                                                      "],Phase [degrees]");
                        for (int i = 0; i < extractedFrequencies.Length; i++)
                        {
                            lines = extractedFrequencies[i].ToString() + ",";
                            lines = lines + fRFData.Real[i].ToString() + ",";
                            lines = lines + fRFData.Imaginary[i].ToString() + ",";
                            lines = lines + amp[i].ToString() + ",";
                            lines += pha[i].ToString();
                            file.WriteLine(lines);
                        }
                        file.Flush();
                        file.Close();
                        file = null;
                        if (!verify) this.OutputChannels[ouchanidx - 1].EQFile = "Output Channel Equalization - " + result.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + fRFData.Name + " - Equalization FRF.csv";
                        break;
                    // In this branch the MATLAB spectra file is named with ' - Spectra.mat', while
                    // the FRF file keeps ' - Equalization FRF.mat'.
                    case ResultFileFormatTypes.MATLAB:
                        // Spectra data
                        Export.MatlabBinaryArray(extractedFrequencies.ToArray(), "frequency", applicationSettings.DataFolder + "\\Output Channel Equalization - " + result.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + fRFData.Name + " - Spectra.mat", false);
                        for (int i = 0; i < autoSpectrumData.Length; i++)
                        {
                            Export.MatlabBinaryArray(autoSpectrumData[i].Amplitude, "data_" + autoSpectrumData[i].Name.Replace(" ", "_"), applicationSettings.DataFolder + "\\Output Channel Equalization - " + result.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + fRFData.Name + " - Spectra.mat", true);
                        }
                        // FRF data
                        var complex = Vector<Complex>.Build.Dense(extractedFrequencies.Length);
                        for (int i = 0; i < extractedFrequencies.Length; i++)
                        {
                            complex[i] = new Complex(fRFData.Real[i], fRFData.Imaginary[i]);
                        }
                        Export.MatlabBinaryArray(fRFData.Frequencies, "frequency", applicationSettings.DataFolder + "\\Output Channel Equalization - " + result.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + fRFData.Name + " - Equalization FRF.mat", false);
                        Export.MatlabBinaryArray(complex.Real(), "real", applicationSettings.DataFolder + "\\Output Channel Equalization - " + result.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + fRFData.Name + " - Equalization FRF.mat", true);
                        Export.MatlabBinaryArray(complex.Imaginary(), "imag", applicationSettings.DataFolder + "\\Output Channel Equalization - " + result.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + fRFData.Name + " - Equalization FRF.mat", true);
                        if (!verify) this.OutputChannels[ouchanidx - 1].EQFile = "Output Channel Equalization - " + result.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + fRFData.Name + " - Equalization FRF.mat";
                        break;
                }
            }

            // Save channels in application data path
            XmlSerializer serializerOC = new XmlSerializer(typeof(List<OutputChannel>));
            // The output channel list is written to Output Channels.xml after either branch, so a
            // new EQFile is saved. A verify run writes the list as well, with EQFile unchanged.
            using (StreamWriter writer = new StreamWriter(userAppDataPath + "\\Output Channels.xml", false))
            {
                serializerOC.Serialize(writer, this.OutputChannels);
            }

            // The closing message names the file now held in EQFile; after a verify run this is
            // still the previous equalization file.
            OnFeedback("RESULT", "Output channel " + ouchanidx.ToString() + " equalized. Equalization file is " + this.OutputChannels[ouchanidx - 1].EQFile);
        }
    }

}
