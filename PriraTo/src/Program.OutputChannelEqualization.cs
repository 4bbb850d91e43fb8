/*
 * Measures how one output channel reaches one input channel and saves that response as an
 * equalization curve. The chosen output plays its generated signal through ASIO while the chosen
 * input is recorded. The recording is then trimmed of device latencies and of the input-to-output
 * delay, either measured here or read from the input channel. It is merged with the scaled drive
 * signal into one stereo working file, which replaces the raw recording at the same path. From
 * that file the FRF comes from averaged FFT blocks or, for stepped sines, from a sine fit per
 * step; it is optionally normalised at a reference frequency and written as XML, CSV or MATLAB
 * files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Solvers;
using System.IO;
using System.Threading;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace PriraTo
{
    partial class Program
    {        
        /// <summary>
        /// inchanidx and ouchanidx are 1-based, since every list access subtracts 1. When verify is
        /// true the result files are still written, but the output channel's EQFile is left as it
        /// was. equalizationSettings.AnalysisFFTSettings is overwritten and saved to disk during
        /// the FFT path, so the caller's object comes back changed.
        /// </summary>
        private static void OutputChannelEqualization(EqualizationSettings equalizationSettings, int inchanidx, int ouchanidx, bool verify)
        {
            GenResult[] genResults;

            // Every output channel gets IsActive set, and only the one at ouchanidx - 1 is true.
            // PrepareGenerators(true) below therefore runs with exactly one active generator.
            for (int i = 0; i < OutputChannels.Count; i++)
            {
                if (i == ouchanidx - 1)
                {
                    OutputChannels[i].IsActive = true;
                }
                else
                {
                    OutputChannels[i].IsActive = false;
                }
            }

            // genResults is indexed like OutputChannels. Only the entry for the chosen channel is
            // examined: eqfound, succeed, result (the generated WAV path on success, a message
            // otherwise) and peak.
            genResults = PrepareGenerators(true);

            // The three failure branches print a reason and return without touching ASIO, files or
            // saved settings.
            if (!genResults[ouchanidx - 1].eqfound)
            {
                Console.WriteLine("The EQ file for " + OutputChannels[ouchanidx - 1].Name + " doesn't exist.");
                Console.WriteLine("Operation canceled.");
                Console.WriteLine();
            }
            else if (!genResults[ouchanidx - 1].succeed)
            {
                // A failed result that still names a .wav file is reported one of two ways. A
                // nonzero peak is treated as an over-range signal; otherwise result is printed as
                // the error text.
                if (genResults[ouchanidx - 1].result.EndsWith(".wav"))
                {
                    if (genResults[ouchanidx - 1].peak != 0)
                    {
                        // The reported voltage is peak times VMax. For example, a peak of 1.2 on a
                        // channel with VMax 10 prints "12.00 V. It exceeds 10 V."
                        Console.WriteLine("The output signal maximum peak value is " + (genResults[ouchanidx - 1].peak * OutputChannels[ouchanidx - 1].VMax).ToString("0.00") + " V. It exceeds " + OutputChannels[ouchanidx - 1].VMax.ToString() + " V.");
                        Console.WriteLine("You should reduce the level of the output signal.");
                        Console.WriteLine("Operation canceled.");
                        Console.WriteLine();
                    }
                    else
                    {
                        Console.WriteLine("Error with Output Channel " + ouchanidx.ToString() + ":");
                        Console.WriteLine(genResults[ouchanidx - 1].result);
                        Console.WriteLine("Operation canceled.");
                        Console.WriteLine();
                    }
                }
                else
                {
                    Console.WriteLine(genResults[ouchanidx - 1].result);
                    Console.WriteLine("Operation canceled.");
                    Console.WriteLine();
                }
            }
            else
            {
                double[] frequency = null;
                double length;

                // The generated file is opened only to count its samples, and it is closed right
                // after so it can be reopened later for latency and concatenation.
                WaveFileReader reader = new WaveFileReader(genResults[ouchanidx - 1].result);
                length = (double)reader.SampleCount / (double)deviceCapabilities.SampleRate;
                // The run time is the signal length plus four device buffers plus both latency
                // times, which are divided by 1000 and so taken as milliseconds. For example,
                // 480000 samples at 48000 Hz with BufferSize 512 and 10 ms each way gives 10 +
                // 0.0427 + 0.02 ≈ 10.06 s. This tail lets the recording capture the signal's end
                // after the device delay.
                length = length + 4d * deviceCapabilities.BufferSize / deviceCapabilities.SampleRate + deviceCapabilities.InputLatencyTime / 1000d + deviceCapabilities.OutputLatencyTime / 1000d;
                reader.Close();
                reader.Dispose();
                reader = null;

                // The expected duration is printed only for stepped sines, where the length is not
                // a user-set duration.
                if (OutputChannels[ouchanidx - 1].SignalType == GeneratorSignalType.Step) Console.WriteLine("Duration: " + length.ToString("0.00") + " s");

                // The lambda captures both channel indices. The flag is set to true before Start,
                // so it already reads true when the thread begins.
                processDataThread = new Thread(() => processOutputChannelEqualizationData(inchanidx, ouchanidx));
                // These static buffers are sized to one device buffer for a single recorded
                // channel. They are created before the thread starts and before the AudioAvailable
                // handler is attached below.
                timeSignalIn = new double[(int)deviceCapabilities.BufferSize, 1];
                timeSignalInFloat = new float[deviceCapabilities.BufferSize];
                circularBufferIn = new CircularBuffer<float[]>(1000);

                processDataThreadRunning = true;
                processDataThread.Start();

                // Both offsets are 0-based, so playback starts at output ouchanidx - 1 and capture
                // at input inchanidx - 1. InitRecordAndPlayback is asked for one record channel.
                asioOut = new AsioOut(SelectedDevice);
                asioOut.InputChannelOffset = inchanidx - 1;
                asioOut.ChannelOffset = ouchanidx - 1;

                string folder = "";
                // The recording is mono 32-bit IEEE float at the device rate. Its path is the
                // fixed working-file name that every later stage reopens, trims and replaces.
                if (recording)
                {
                    WaveFormat waveFormatIn = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, 1);
                    string wavPathIn = userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + ".wav";
                    _writerIn = new WaveFileWriter(wavPathIn, waveFormatIn);
                }
                // waveProviderGen[ouchanidx - 1] is the generator prepared above, so what plays is
                // the file named in genResults.
                asioOut.InitRecordAndPlayback(waveProviderGen[ouchanidx - 1], 1, (int)deviceCapabilities.SampleRate);

                interleavedSamplesIn = new float[deviceCapabilities.BufferSize];

                System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                
                // The handler is attached before Play so the first captured buffer is not missed.
                asioOut.AudioAvailable += AsioOut_AudioAvailable;                
                asioOut.Play();
                sw.Start();

                // The console loop spins on the stopwatch, rewriting one line through "\r", until
                // the computed length has passed. Playback and capture go on meanwhile through the
                // handler and the processing thread.
                do
                {
                    Console.Write("\rTime elapsed: " + sw.Elapsed.TotalSeconds.ToString("0.00") + " s");
                } while (sw.Elapsed.TotalSeconds < length);
                Console.WriteLine();

                // The flag is cleared first, the thread gets one second to see it, and then it is
                // aborted.
                processDataThreadRunning = false;
                Thread.Sleep(1000);
                processDataThread.Abort();

                // Stop is called only if playback is still running. The handler is detached before
                // Dispose so no callback reaches a disposed device, and the field is nulled for
                // the next run.
                if (asioOut != null)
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

                // Closing the writer finalises the WAV header, which must happen before the same
                // path is opened for reading below.
                if (recording)
                {
                    _writerIn.Close();
                    _writerIn.Dispose();
                    _writerIn = null;
                }

                // The generator's reader field is released and nulled, which frees the generated
                // file for the readers opened later.
                waveFileReaderGen.Close();
                waveFileReaderGen.Dispose();
                waveFileReaderGen = null;

                Console.WriteLine("Removing input & output latencies (device characteristics) from input...");
                // The raw recording is mono float, so one sample takes 4 bytes.
                WaveFileReader readerIn = new WaveFileReader(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + ".wav");
                ISampleProvider inIn = readerIn.ToSampleProvider();
                long numSamplesIn = readerIn.SampleCount;
                // Position is in bytes, so 4 × (InputLatency + OutputLatency) skips that many
                // leading samples. For example, 256 + 256 skips 512 samples, that is 2048 bytes.
                readerIn.Position = (long)(4 * (deviceCapabilities.InputLatency + deviceCapabilities.OutputLatency));

                WaveFormat waveFormat = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, 1);
                WaveFileWriter latencyWriter = new WaveFileWriter(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + " - Latencies removed.wav", waveFormat);

                float[] tmp = new float[1];
                // The copy count drops the same number of samples from the total. With 480000
                // recorded samples and 512 skipped, 479488 samples go into the trimmed file, one
                // per read.
                for (int n = 0; n < numSamplesIn - (deviceCapabilities.InputLatency + deviceCapabilities.OutputLatency); n++)
                {
                    inIn.Read(tmp, 0, 1);
                    latencyWriter.WriteSample(tmp[0]);
                }
                latencyWriter.Close();
                latencyWriter.Dispose();
                latencyWriter = null;

                readerIn.Close();
                readerIn.Dispose();
                readerIn = null;

                // The raw recording is deleted and the trimmed file is renamed into its place, so
                // later stages open the same path and get latency-free data.
                File.Delete(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + ".wav");
                File.Move(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + " - Latencies removed.wav", userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + ".wav");
            
                // The input-to-output delay is either measured now by comparing recording and
                // generator, or taken from the input channel's stored Latency. The measured value
                // is also stored, so a later run with measurement off reuses it.
                if (equalizationSettings.MeasureAndRemoveExtraLatency)
                {
                    Console.WriteLine("Calculating and removing latency between input and output...");
                    readerIn = new WaveFileReader(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + ".wav");
                    inIn = readerIn.ToSampleProvider();

                    float[] tmpInSignal;
                    float[] tmpOutSignal;

                    WaveFileReader outOut = new WaveFileReader(genResults[ouchanidx - 1].result);
                    ISampleProvider outOutP = outOut.ToSampleProvider();

                    // Comparison is limited to the shorter of the two files so both arrays can be
                    // filled from matching stretches.
                    numSamplesIn = Math.Min(readerIn.SampleCount, outOut.SampleCount);
                    Vector<double> signalInVec;
                    Vector<double> signalOutVec;

                    // When the signals are longer than seconds, only a window of seconds ×
                    // SampleRate samples is compared. For an ascending sweep or step both files
                    // are positioned at the same offset, seconds before the generator's end; a
                    // descending one, like any other signal type, starts at 0. Either way the
                    // window sits at the end nearest the higher frequency.
                    if (((double)numSamplesIn / deviceCapabilities.SampleRate) > seconds)
                    {
                        tmpInSignal = new float[seconds * (int)deviceCapabilities.SampleRate];
                        tmpOutSignal = new float[seconds * (int)deviceCapabilities.SampleRate];

                        // The offset comes from the generator's length and is reused for the
                        // recording. Both Position values are bytes at 4 per mono sample, so 48000
                        // Hz with seconds = 2 on a 480000-sample file gives 384000 samples, that
                        // is 1536000 bytes.
                        long samplesOut = outOut.SampleCount - (long)(deviceCapabilities.SampleRate * seconds);
                        long samplesIn = samplesOut;
                        switch (OutputChannels[ouchanidx - 1].SignalType)
                        {
                            case GeneratorSignalType.Sweep:
                                if (OutputChannels[ouchanidx - 1].SweepSine.StartFrequency < OutputChannels[ouchanidx - 1].SweepSine.EndFrequency)
                                {
                                    readerIn.Position = 4 * samplesIn;
                                    outOut.Position = 4 * samplesOut;
                                }
                                else
                                {
                                    readerIn.Position = 0;
                                    outOut.Position = 0;
                                }
                                break;
                            case GeneratorSignalType.Step:
                                if (OutputChannels[ouchanidx - 1].StepSine.StartFrequency < OutputChannels[ouchanidx - 1].StepSine.EndFrequency)
                                {
                                    readerIn.Position = 4 * samplesIn;
                                    outOut.Position = 4 * samplesOut;
                                }
                                else
                                {
                                    readerIn.Position = 0;
                                    outOut.Position = 0;
                                }
                                break;
                            default:
                                readerIn.Position = 0;
                                outOut.Position = 0;
                                break;
                        }
                    }
                    else
                    {
                        // For shorter signals the whole common length is used, made even by
                        // dropping one sample. For example, 9601 becomes 9600, and the two arrays
                        // always have equal length.
                        if (numSamplesIn % 2 != 0)
                        {
                            tmpInSignal = new float[numSamplesIn - 1];
                            tmpOutSignal = new float[numSamplesIn - 1];
                        }
                        else
                        {
                            tmpInSignal = new float[numSamplesIn];
                            tmpOutSignal = new float[numSamplesIn];
                        }
                        readerIn.Position = 0;
                        outOut.Position = 0;
                    }

                    // Both readers are read from the positions set above, then closed. The samples
                    // are copied into double vectors for CalculateInputChannelLatency.
                    inIn.Read(tmpInSignal, 0, tmpInSignal.Length);
                    outOutP.Read(tmpOutSignal, 0, tmpOutSignal.Length);

                    readerIn.Close();
                    readerIn.Dispose();
                    readerIn = null;

                    outOut.Close();
                    outOut.Dispose();
                    outOut = null;

                    signalInVec = Vector<double>.Build.Dense(tmpInSignal.Length);
                    signalOutVec = Vector<double>.Build.Dense(tmpOutSignal.Length);

                    for (int n = 0; n < signalInVec.Count; n++)
                    {
                        signalInVec[n] = tmpInSignal[n];
                        signalOutVec[n] = tmpOutSignal[n];
                    }

                    // The returned latency is a sample count. Later it is used directly as the
                    // number of leading recorded samples to drop.
                    int latency = CalculateInputChannelLatency(signalInVec, signalOutVec);
                    GC.Collect();

                    Console.WriteLine("Latency (samples): " + latency.ToString());

                    // Storing the measured latency on the input channel is what the no-measure
                    // branch reads on later runs.
                    InputChannels[inchanidx - 1].Latency = latency;

                    Console.WriteLine();

                    // The whole trimmed recording is read again, because the latency estimate
                    // above may have used only a window of it.
                    readerIn = new WaveFileReader(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + ".wav");
                    inIn = readerIn.ToSampleProvider();

                    int numSamplesInInt = (int)readerIn.SampleCount;
                    tmpInSignal = new float[numSamplesInInt];
                    inIn.Read(tmpInSignal, 0, tmpInSignal.Length);

                    readerIn.Close();
                    readerIn.Dispose();
                    readerIn = null;

                    signalInVec = Vector<double>.Build.Dense(numSamplesInInt);

                    for (int n = 0; n < signalInVec.Count; n++)
                    {
                        signalInVec[n] = tmpInSignal[n];
                    }

                    // The corrected vector starts latency samples in and is that much shorter. For
                    // example, 479488 samples with latency 37 leaves 479451.
                    Vector<double> signalInVecCorrected = Vector<double>.Build.Dense(numSamplesInInt - latency);
                    signalInVec.CopySubVectorTo(signalInVecCorrected, latency, 0, numSamplesInInt - latency);
                    numSamplesIn = signalInVecCorrected.Count;

                    outOut = new WaveFileReader(genResults[ouchanidx - 1].result);
                    outOutP = outOut.ToSampleProvider();                    
                    Console.WriteLine("Concatenating input & output in the same file...");
                    // Output is limited to the shorter of the corrected input and the generator,
                    // so each stereo frame has both values.
                    numSamplesIn = Math.Min(numSamplesIn, outOut.SampleCount);
          
                    outOut.Position = 0;

                    // The stereo file keeps the recorded input as channel 0 and the drive signal
                    // as channel 1. The FRF stages below depend on that order.
                    WaveFormat waveFormatInOut = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, 2);
                    WaveFileWriter writerInOut = new WaveFileWriter(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + " - Concatenation.wav", waveFormatInOut);

                    float[] tmpInOut = new float[1];
                    // Each WriteSample adds one channel value, so the pair of calls forms one
                    // frame. The generator sample is multiplied by VMax × Sensitivity: a sample of
                    // 0.5 with VMax 10 and Sensitivity 2 is written as 10.
                    for (int n = 0; n < numSamplesIn; n++)
                    {
                        writerInOut.WriteSample((float)signalInVecCorrected[n]);
                        outOutP.Read(tmpInOut, 0, 1);
                        writerInOut.WriteSample(tmpInOut[0] * (float)(OutputChannels[ouchanidx - 1].VMax * OutputChannels[ouchanidx - 1].Sensitivity));
                    }

                    writerInOut.Close();
                    writerInOut.Dispose();
                    writerInOut = null;

                    outOut.Close();
                    outOut.Dispose();
                    outOut = null;

                    // The concatenated stereo file replaces the mono recording at the shared
                    // working path.
                    File.Delete(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + ".wav");
                    File.Move(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + " - Concatenation.wav", userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + ".wav");
                }
                else
                {
                    Console.WriteLine("Reading and removing latency between input and output...");
                    // This branch trusts the stored latency, possibly from an earlier measured
                    // run; a value of 0 keeps every sample.
                    int latency = InputChannels[inchanidx - 1].Latency;

                    readerIn = new WaveFileReader(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + ".wav");
                    inIn = readerIn.ToSampleProvider();

                    long numSamples = readerIn.SampleCount;
                    float[] tmpInSignal = new float[numSamples];
                    inIn.Read(tmpInSignal, 0, tmpInSignal.Length);

                    readerIn.Close();
                    readerIn.Dispose();
                    readerIn = null;

                    Vector<double> signalInVec = Vector<double>.Build.Dense((int)numSamples);

                    for (int n = 0; n < signalInVec.Count; n++)
                    {
                        signalInVec[n] = tmpInSignal[n];
                    }

                    // The shift and trim match the measuring branch, so the merged file has the
                    // same layout whichever way the latency was found.
                    Vector<double> signalInVecCorrected = Vector<double>.Build.Dense((int)(numSamples - latency));
                    signalInVec.CopySubVectorTo(signalInVecCorrected, latency, 0, (int)(numSamples - latency));
                    numSamplesIn = signalInVecCorrected.Count;

                    WaveFileReader outOut = new WaveFileReader(genResults[ouchanidx - 1].result);
                    ISampleProvider outOutP = outOut.ToSampleProvider();
                    Console.WriteLine("Concatenating input & output in the same file...");
                    numSamplesIn = Math.Min(numSamplesIn, outOut.SampleCount);

                    outOut.Position = 0;

                    WaveFormat waveFormatInOut = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, 2);
                    WaveFileWriter writerInOut = new WaveFileWriter(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + " - Concatenation.wav", waveFormatInOut);

                    float[] tmpInOut = new float[1];
                    for (int n = 0; n < numSamplesIn; n++)
                    {
                        writerInOut.WriteSample((float)signalInVecCorrected[n]);
                        outOutP.Read(tmpInOut, 0, 1);
                        writerInOut.WriteSample(tmpInOut[0] * (float)(OutputChannels[ouchanidx - 1].VMax * OutputChannels[ouchanidx - 1].Sensitivity));
                    }

                    writerInOut.Close();
                    writerInOut.Dispose();
                    writerInOut = null;

                    outOut.Close();
                    outOut.Dispose();
                    outOut = null;

                    File.Delete(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + ".wav");
                    File.Move(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + " - Concatenation.wav", userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + ".wav");
                }

                // Both FRF paths read the stereo working file. Its frames are 2 float channels, 8
                // bytes each.
                readerIn = new WaveFileReader(userAppDataPath + "\\Working Data\\Output Channel " + OutputChannels[ouchanidx - 1].Number.ToString() + " Equalization Recording - " + OutputChannels[ouchanidx - 1].SignalType.ToString() + ".wav");
                inIn = readerIn.ToSampleProvider();
                numSamplesIn = readerIn.SampleCount;
                
                Console.WriteLine("Calculating FRF between input and output...");


                // Every signal type except Step goes through block-averaged FFT processing.
                // Stepped sines are fitted step by step from their frequency profile.
                if (OutputChannels[ouchanidx - 1].SignalType != GeneratorSignalType.Step)
                {
                    // Define FFT parameters
                    equalizationSettings.AnalysisFFTSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
                    // Uniform weighting is applied to both reference and response, whatever the
                    // saved settings held.
                    equalizationSettings.AnalysisFFTSettings.ReferenceWeightingType = SignalProcessing.Library.WeightingTypes.Uniform;
                    equalizationSettings.AnalysisFFTSettings.ResponseWeightingType = SignalProcessing.Library.WeightingTypes.Uniform;
                    equalizationSettings.AnalysisFFTSettings.Overlap = equalizationSettings.AnalysisFFTSettings.Overlap;
                    // AveragingTime spans the whole merged recording. For example, 480000 frames
                    // at 48000 Hz gives 10 s.
                    equalizationSettings.AnalysisFFTSettings.AveragingTime = (double)numSamplesIn / (double)equalizationSettings.AnalysisFFTSettings.SamplingFrequency;
                    equalizationSettings.AnalysisFFTSettings.CalcFRF = true;
                    // The FRF uses the H1 estimator. Response/reference pairs come from
                    // crossChannels in list order rather than from ReferenceSignalsIndexes, which
                    // is cleared.
                    equalizationSettings.AnalysisFFTSettings.FRFEstimator = SignalProcessing.Library.FRFEstimatorTypes.H1;
                    equalizationSettings.AnalysisFFTSettings.ReferenceSignalsIndexes = null;
                    equalizationSettings.AnalysisFFTSettings.RespRefCouples = new (int, int)[crossChannels.Count];
                    for (int n = 0; n < crossChannels.Count; n++)
                    {
                        equalizationSettings.AnalysisFFTSettings.RespRefCouples[n] = (crossChannels[n].RespId, crossChannels[n].RefId);
                    }

                    // Save equalization settings
                    System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(EqualizationSettings));                    
                    // The settings are written with the FFT fields just overwritten, so the saved
                    // file reflects what this run used.
                    using (StreamWriter writer = new StreamWriter(userAppDataPath + "\\Equalization Settings.xml", false))
                    {
                        serializer.Serialize(writer, equalizationSettings);
                    }

                    // The processor is built for two channels, matching the two columns of the
                    // stereo file.
                    equalizationProcessing = new SignalProcessing.Library.MultiSIMOFFTProcessing(equalizationSettings.AnalysisFFTSettings, 2);
                    equalizationProcessing.ResultsUpdated += EqualizationProcessing_ResultsUpdated;

                    // One BlockSize × 2 matrix is reused for every average, and each block
                    // overwrites all of it.
                    Matrix<double> signal = Matrix<double>.Build.Dense(equalizationSettings.AnalysisFFTSettings.BlockSize, 2);

                    for (int ave = 1; ave <= equalizationSettings.AnalysisFFTSettings.Averages; ave++)
                    {
                        // Each average's start frame comes from Calculate_Offset for that average
                        // number, block size and overlap. The byte position is offset × 2 channels
                        // × 4 bytes.
                        int offset = SignalProcessing.Library.Overlaping.Calculate_Offset(ave, equalizationSettings.AnalysisFFTSettings.BlockSize, equalizationSettings.AnalysisFFTSettings.Overlap);

                        float[] tmpBlock = new float[2 * equalizationSettings.AnalysisFFTSettings.BlockSize];
                        readerIn.Position = 2 * 4 * offset;
                        inIn.Read(tmpBlock, 0, 2 * equalizationSettings.AnalysisFFTSettings.BlockSize);

                        // Read data
                        for (int n = 0; n < 2 * equalizationSettings.AnalysisFFTSettings.BlockSize; n++)
                        {
                            // Even interleaved indices go to column 0 (recorded input) and odd
                            // ones to column 1 (drive). For example, n = 5 lands in row 2, column
                            // 1.
                            int idx1 = n % 2;
                            int idx2 = n / 2;
                            signal[idx2, idx1] = tmpBlock[n];
                        }

                        // Calculate FRF estimator
                        equalizationProcessing.Processing(signal);
                    }

                    // The handler is detached once the last block is processed, so later runs do
                    // not stack subscriptions.
                    equalizationProcessing.ResultsUpdated -= EqualizationProcessing_ResultsUpdated;

                    readerIn.Close();
                    readerIn.Dispose();
                    readerIn = null;

                    List<double> frequenciesList = new List<double>();
                    List<double> realList = new List<double>();
                    List<double> imaginaryList = new List<double>();
                    List<double> ampInList = new List<double>();
                    List<double> ampOutList = new List<double>();

                    // All four cases copy the same data: the first FRF column and the autospectra
                    // of column 0 (input) and column 1 (drive), bin by bin along FrequencyAxis.
                    switch (OutputChannels[ouchanidx - 1].SignalType)
                    {
                        case GeneratorSignalType.White:
                        case GeneratorSignalType.Pink:
                            for (int n = 0; n < equalizationProcessing.FrequencyAxis.Count; n++)
                            {
                                frequenciesList.Add(equalizationProcessing.FrequencyAxis[n]);
                                realList.Add(equalizationProcessing.Frf.Column(0).Real()[n]);
                                imaginaryList.Add(equalizationProcessing.Frf.Column(0).Imaginary()[n]);
                                ampInList.Add(equalizationProcessing.AutoSpectrum.Column(0)[n]);
                                ampOutList.Add(equalizationProcessing.AutoSpectrum.Column(1)[n]);
                            }
                            break;
                        case GeneratorSignalType.Sweep:
                            for (int n = 0; n < equalizationProcessing.FrequencyAxis.Count; n++)
                            {
                                frequenciesList.Add(equalizationProcessing.FrequencyAxis[n]);
                                realList.Add(equalizationProcessing.Frf.Column(0).Real()[n]);
                                imaginaryList.Add(equalizationProcessing.Frf.Column(0).Imaginary()[n]);
                                ampInList.Add(equalizationProcessing.AutoSpectrum.Column(0)[n]);
                                ampOutList.Add(equalizationProcessing.AutoSpectrum.Column(1)[n]);
                            }
                            break;
                        case GeneratorSignalType.WaveformStreaming:
                            for (int n = 0; n < equalizationProcessing.FrequencyAxis.Count; n++)
                            {
                                frequenciesList.Add(equalizationProcessing.FrequencyAxis[n]);
                                realList.Add(equalizationProcessing.Frf.Column(0).Real()[n]);
                                imaginaryList.Add(equalizationProcessing.Frf.Column(0).Imaginary()[n]);
                                ampInList.Add(equalizationProcessing.AutoSpectrum.Column(0)[n]);
                                ampOutList.Add(equalizationProcessing.AutoSpectrum.Column(1)[n]);
                            }
                            break;
                        default:
                            for (int n = 0; n < equalizationProcessing.FrequencyAxis.Count; n++)
                            {
                                frequenciesList.Add(equalizationProcessing.FrequencyAxis[n]);
                                realList.Add(equalizationProcessing.Frf.Column(0).Real()[n]);
                                imaginaryList.Add(equalizationProcessing.Frf.Column(0).Imaginary()[n]);
                                ampInList.Add(equalizationProcessing.AutoSpectrum.Column(0)[n]);
                                ampOutList.Add(equalizationProcessing.AutoSpectrum.Column(1)[n]);
                            }
                            break;
                    }

                    // Entry 0 is named after the output channel and holds the drive autospectrum
                    // (ampOutList). Entry 1 is named after the input channel and holds the
                    // recorded one (ampInList).
                    AutoSpectrumData[] autoSpectrumData = new AutoSpectrumData[2];            
                    autoSpectrumData[0] = new AutoSpectrumData(OutputChannels[ouchanidx - 1].Name, frequenciesList.ToArray());
                    autoSpectrumData[0].Comment1 = "Output Channel Equalization";
                    // The output unit drops "/V", turns "²" into "^2", and gets parentheses if it
                    // contains "/" and neither starts with "(" nor ends with ")". For example,
                    // "m/s²/V" becomes "(m/s^2)", giving "Power [(m/s^2)^2]".
                    string unit = OutputChannels[ouchanidx - 1].SensitivityUnit.Replace("/V", "");
                    unit = unit.Replace("²", "^2");
                    if (unit.Contains("/") && !unit.StartsWith("(") && !unit.EndsWith(")"))
                    {
                        unit = "(" + unit + ")";
                    }
                    autoSpectrumData[0].Comment2 = "Autospectrum - Power [" + unit + "^2]";
                    autoSpectrumData[0].Amplitude = ampOutList.ToArray();
                    autoSpectrumData[1] = new AutoSpectrumData(InputChannels[inchanidx - 1].Name, frequenciesList.ToArray());
                    autoSpectrumData[1].Comment1 = "Output Channel Equalization";
                    // The input unit drops "mV/", so "mV/Pa" becomes "Pa" and "mV/m/s²" becomes
                    // "(m/s^2)".
                    unit = InputChannels[inchanidx - 1].SensitivityUnit.Replace("mV/", "");
                    unit = unit.Replace("²", "^2");
                    if (unit.Contains("/") && !unit.StartsWith("(") && !unit.EndsWith(")"))
                    {
                        unit = "(" + unit + ")";
                    }
                    autoSpectrumData[1].Comment2 = "Autospectrum - Power [" + unit + "^2]";
                    autoSpectrumData[1].Amplitude = ampInList.ToArray();

                    // The FRF takes the name "<output name> - <input name>". This name becomes
                    // part of every result file name below.
                    FRFData eqFRF = new FRFData(OutputChannels[ouchanidx - 1].Name + " - " + InputChannels[inchanidx - 1].Name, frequenciesList.ToArray(), realList.ToArray(), imaginaryList.ToArray());
                    eqFRF.Comment1 = "Output Channel Equalization";
                    eqFRF.Comment2 = " EQ FRF - " + OutputChannels[ouchanidx - 1].SignalType.ToString();

                    // The same unit cleanup is repeated for the CSV column headers of the FRF, as
                    // output unit over input unit.
                    string unitOut = OutputChannels[ouchanidx - 1].SensitivityUnit.Replace("/V", "");
                    unitOut = unitOut.Replace("²", "^2");
                    if (unitOut.Contains("/") && !unitOut.StartsWith("(") && !unitOut.EndsWith(")"))
                    {
                        unitOut = "(" + unitOut + ")";
                    }
                    string unitIn = InputChannels[inchanidx - 1].SensitivityUnit.Replace("mV/", "");
                    unitIn = unitIn.Replace("²", "^2");
                    if (unitIn.Contains("/") && !unitIn.StartsWith("(") && !unitIn.EndsWith(")"))
                    {
                        unitIn = "(" + unitIn + ")";
                    }

                    switch (OutputChannels[ouchanidx - 1].SignalType)
                    {
                        case GeneratorSignalType.White:
                        case GeneratorSignalType.Pink:
                            // The level is given in dB against the channel's dBRef. For example,
                            // Level 1 with dBRef 1e-6 gives 20 × log10(1e6) = 120.00 dB.
                            double level = 20 * Math.Log10(OutputChannels[ouchanidx - 1].Random.Level / OutputChannels[ouchanidx - 1].dBRef);
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Level: " + OutputChannels[ouchanidx - 1].Random.Level.ToString() + " " + unitOut + " rms - " + level.ToString("0.00") + " dB rms (" + OutputChannels[ouchanidx - 1].dBRef.ToString() + " " + unitOut + ")";
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Frequency range: " + equalizationSettings.FrequencyStart.ToString() + " Hz - " + equalizationSettings.FrequencyEnd.ToString() + " Hz";
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Duration: " + OutputChannels[ouchanidx - 1].Random.Duration.ToString() + " s";
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Scaling frequency: " + equalizationSettings.ReferenceFrequency.ToString() + " Hz";
                            break;
                        case GeneratorSignalType.Sweep:
                            level = 20 * Math.Log10(OutputChannels[ouchanidx - 1].SweepSine.Level / OutputChannels[ouchanidx - 1].dBRef);
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Level: " + OutputChannels[ouchanidx - 1].SweepSine.Level.ToString() + " " + unitOut + " rms - " + level.ToString("0.00") + " dB rms (" + OutputChannels[ouchanidx - 1].dBRef.ToString() + " " + unitOut + ")";
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Frequency range: " + equalizationSettings.FrequencyStart.ToString() + " Hz - " + equalizationSettings.FrequencyEnd.ToString() + " Hz";
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Sweep mode: " + OutputChannels[ouchanidx - 1].SweepSine.SweepMode.ToString();
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Duration: " + OutputChannels[ouchanidx - 1].SweepSine.SweepTime.ToString() + " s";
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Scaling frequency: " + equalizationSettings.ReferenceFrequency.ToString() + " Hz";
                            break;
                        case GeneratorSignalType.Step:
                            level = 20 * Math.Log10(OutputChannels[ouchanidx - 1].StepSine.Level / OutputChannels[ouchanidx - 1].dBRef);
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Level: " + OutputChannels[ouchanidx - 1].StepSine.Level.ToString() + " " + unitOut + " rms - " + level.ToString("0.00") + " dB rms (" + OutputChannels[ouchanidx - 1].dBRef.ToString() + " " + unitOut + ")";
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Frequency range: " + equalizationSettings.FrequencyStart.ToString() + " Hz - " + equalizationSettings.FrequencyEnd.ToString() + " Hz";
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Resolution: " + OutputChannels[ouchanidx - 1].StepSine.ResolutionType.ToString();
                            // User-defined resolution records step mode, increment and settling
                            // periods. The increment's unit depends on the mode: Hz for linear,
                            // steps per decade for logarithmic, steps per octave for octaves.
                            // Other resolutions record minimum cycles and duration.
                            if (OutputChannels[ouchanidx - 1].StepSine.ResolutionType == StepSineResolutionType.UserDefined)
                            {
                                eqFRF.Comment2 = eqFRF.Comment2 + " - Step mode: " + OutputChannels[ouchanidx - 1].StepSine.StepMode.ToString();
                                switch (OutputChannels[ouchanidx - 1].StepSine.StepMode)
                                {
                                    case ScanningModeType.Linear:
                                        eqFRF.Comment2 = eqFRF.Comment2 + " - Step increment: " + OutputChannels[ouchanidx - 1].StepSine.StepIncrement.ToString() + " Hz";
                                        break;
                                    case ScanningModeType.Logarithmic:
                                        eqFRF.Comment2 = eqFRF.Comment2 + " - Step increment: " + OutputChannels[ouchanidx - 1].StepSine.StepIncrement.ToString() + " steps/decade";
                                        break;
                                    case ScanningModeType.Octaves:
                                        eqFRF.Comment2 = eqFRF.Comment2 + " - Step increment: " + OutputChannels[ouchanidx - 1].StepSine.StepIncrement.ToString() + " steps/octave";
                                        break;
                                }
                                eqFRF.Comment2 = eqFRF.Comment2 + " - Settling periods: " + OutputChannels[ouchanidx - 1].StepSine.SettlingPeriods.ToString();
                            }
                            else
                            {
                                eqFRF.Comment2 = eqFRF.Comment2 + " - Min cycles: " + OutputChannels[ouchanidx - 1].StepSine.MinCycles.ToString();
                                eqFRF.Comment2 = eqFRF.Comment2 + " - Min duration: " + OutputChannels[ouchanidx - 1].StepSine.MinDuration.ToString() + " s";
                            }
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Scaling frequency: " + equalizationSettings.ReferenceFrequency.ToString() + " Hz";
                            break;
                        // For streamed waveforms Comment2 holds only the source file and level,
                        // without range or scaling frequency.
                        case GeneratorSignalType.WaveformStreaming:
                            level = 20 * Math.Log10(OutputChannels[ouchanidx - 1].WaveformStreaming.Level / OutputChannels[ouchanidx - 1].dBRef);
                            eqFRF.Comment2 = eqFRF.Comment2 + " - File: " + OutputChannels[ouchanidx - 1].WaveformStreaming.Filename;
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Level: " + OutputChannels[ouchanidx - 1].WaveformStreaming.Level.ToString() + " " + unitOut + " rms - " + level.ToString("0.00") + " dB rms (" + OutputChannels[ouchanidx - 1].dBRef.ToString() + " " + unitOut + ")";
                            break;
                    }

                    double[] ampTmp = eqFRF.GetAmplitude();
                    double[] phaTmp = eqFRF.GetPhase(true);

                    // A positive ReferenceFrequency scales the FRF so its amplitude at that
                    // frequency becomes 1. Any value of 0 or less, including -1, leaves the FRF
                    // unscaled.
                    if (equalizationSettings.ReferenceFrequency != -1 && equalizationSettings.ReferenceFrequency > 0)
                    {
                        // frequencyLow is the last bin at or below the reference and frequencyHigh
                        // the first at or above it. Last and First throw InvalidOperationException
                        // when the reference lies outside the frequency axis.
                        double frequencyLow = frequenciesList.Last<double>(x => x <= equalizationSettings.ReferenceFrequency);
                        int idxLow = Array.IndexOf(frequenciesList.ToArray(), frequencyLow);

                        double frequencyHigh = frequenciesList.First<double>(x => x >= equalizationSettings.ReferenceFrequency);
                        int idxHigh = Array.IndexOf(frequenciesList.ToArray(), frequencyHigh);

                        double factor = 0;
                        // An exact bin match uses that bin's amplitude. Otherwise the amplitude is
                        // interpolated linearly: bins 1000 Hz (amp 2) and 1010 Hz (amp 4) with
                        // reference 1005 give 0.2 × 1005 + (2×1010 − 4×1000)/10 = 201 − 198 = 3.
                        if (frequencyLow == equalizationSettings.ReferenceFrequency)
                        {
                            factor = ampTmp[idxLow];
                        }
                        else
                        {
                            double ampLow = ampTmp[idxLow];
                            double ampHigh = ampTmp[idxHigh];
                            factor = ((ampHigh - ampLow) / (frequencyHigh - frequencyLow)) * equalizationSettings.ReferenceFrequency + (ampLow * frequencyHigh - ampHigh * frequencyLow) / (frequencyHigh - frequencyLow);
                        }

                        // Real and imaginary parts are divided by the same positive factor, so
                        // phases are unchanged and only the amplitude is rescaled.
                        for (int n = 0; n < frequenciesList.Count; n++)
                        {
                            eqFRF.Real[n] = eqFRF.Real[n] / factor;
                            eqFRF.Imaginary[n] = eqFRF.Imaginary[n] / factor;
                        }

                        // Amplitude and phase are recomputed so that CSV output matches the scaled
                        // real and imaginary parts.
                        ampTmp = eqFRF.GetAmplitude();
                        phaTmp = eqFRF.GetPhase(true);
                    }

                    // The data folder is created if missing, since every format below writes
                    // straight into it.
                    folder = applicationSettings.DataFolder;
                    if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);

                    // Create date and time for the result file names
                    DateTime now = DateTime.Now;

                    // All files of one run share the same timestamp from now, so the spectra and
                    // FRF files pair up by name.
                    switch (equalizationSettings.ResultFileFormatType)
                    {
                        case ResultFileFormatTypes.XML:
                            System.Xml.Serialization.XmlSerializer autoSpectrumListDataSerializer = new System.Xml.Serialization.XmlSerializer(typeof(AutoSpectrumData[]));
                            using (StreamWriter writer = new StreamWriter(folder + "\\Output Channel Equalization - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + eqFRF.Name + " - Equalization Spectra.xml", false))
                            {
                                autoSpectrumListDataSerializer.Serialize(writer, autoSpectrumData);
                            }

                            System.Xml.Serialization.XmlSerializer frfSerializer = new System.Xml.Serialization.XmlSerializer(typeof(FRFData));
                            using (StreamWriter writer = new StreamWriter(folder + "\\Output Channel Equalization - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + eqFRF.Name + " - Equalization FRF.xml", false))
                            {
                                frfSerializer.Serialize(writer, eqFRF);
                            }
                            // EQFile stores only the file name, without the folder, and only when
                            // verify is false.
                            if (!verify) OutputChannels[ouchanidx - 1].EQFile = "Output Channel Equalization - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + eqFRF.Name + " - Equalization FRF.xml";
                            break;
                        case ResultFileFormatTypes.CSV:
                            string unitXOut = unitOut;
                            string unitXIn = unitIn;

                            string strCSV = "";

                            // AutoSpectra
                            TextWriter tw = new StreamWriter(folder + "\\Output Channel Equalization - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + eqFRF.Name + " - Equalization Spectra.csv");
                            // The spectra CSV has rows for Name, Comment1 and Comment2, a blank
                            // line, a header row, then one row per frequency with a column per
                            // autospectrum entry.
                            strCSV = "Name";
                            for (int i = 0; i < autoSpectrumData.Length; i++)
                            {
                                strCSV = strCSV + "," + autoSpectrumData[i].Name;
                            }
                            tw.WriteLine(strCSV);

                            strCSV = "Comment1";
                            for (int i = 0; i < autoSpectrumData.Length; i++)
                            {
                                strCSV = strCSV + "," + autoSpectrumData[i].Comment1;
                            }
                            tw.WriteLine(strCSV);

                            strCSV = "Comment2";
                            for (int i = 0; i < autoSpectrumData.Length; i++)
                            {
                                strCSV = strCSV + "," + autoSpectrumData[i].Comment2;
                            }
                            tw.WriteLine(strCSV);
                            tw.WriteLine();

                            strCSV = "Frequency [Hz]";
                            for (int i = 0; i < autoSpectrumData.Length; i++)
                            {
                                // The unit is recovered from Comment2 by stripping its fixed
                                // prefix and the closing bracket. "Autospectrum - Power
                                // [(m/s^2)^2]" yields the header "Amplitude [(m/s^2)^2]".
                                string unitTmp = autoSpectrumData[i].Comment2.Replace("Autospectrum - Power [", "").Replace("]", "");
                                strCSV = strCSV + ",Amplitude [" + unitTmp + "]";
                            }
                            tw.WriteLine(strCSV);                            

                            for (int n = 0; n < frequenciesList.Count; n++)
                            {
                                // Spectra values use the invariant culture, so the decimal
                                // separator is always a point and cannot collide with the comma
                                // delimiter.
                                strCSV = frequenciesList[n].ToString(System.Globalization.CultureInfo.InvariantCulture);
                                for (int i = 0; i < autoSpectrumData.Length; i++)
                                {
                                    strCSV = strCSV + "," + autoSpectrumData[i].Amplitude[n].ToString(System.Globalization.CultureInfo.InvariantCulture);
                                }                                                              

                                tw.WriteLine(strCSV);
                            }
                            tw.Flush();
                            tw.Close();
                            tw = null;

                            // FRF
                            tw = new StreamWriter(folder + "\\Output Channel Equalization - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + eqFRF.Name + " - Equalization FRF.csv");


                            tw.WriteLine("Name," + eqFRF.Name);

                            tw.WriteLine("Comment1," + eqFRF.Comment1);

                            tw.WriteLine("Comment2," + eqFRF.Comment2);

                            tw.WriteLine();
                            // The FRF columns carry output unit over input unit, for example "Real
                            // [(m/s^2)/Pa]". Phase is in degrees.
                            tw.WriteLine("Frequency [Hz],Real [" + unitXOut + "/" + unitXIn + "],Imaginary [" + unitXOut + "/" + unitXIn + "],Amplitude [" + unitXOut + "/" + unitXIn + "],Phase [degrees]");

                            for (int n = 0; n < frequenciesList.Count; n++)
                            {
                                strCSV = (frequenciesList[n]).ToString() + ",";
                                strCSV = strCSV + (eqFRF.Real[n]).ToString() + ",";
                                strCSV = strCSV + (eqFRF.Imaginary[n]).ToString() + ",";
                                strCSV = strCSV + (ampTmp[n]).ToString() + ",";
                                strCSV = strCSV + (phaTmp[n]).ToString();

                                tw.WriteLine(strCSV);
                            }
                            tw.Flush();
                            tw.Close();
                            tw = null;
                            if (!verify) OutputChannels[ouchanidx - 1].EQFile = "Output Channel Equalization - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + eqFRF.Name + " - Equalization FRF.csv";
                            break;
                        case ResultFileFormatTypes.MATLAB:
                            // AutoSpectra
                            Export.MatlabBinaryArray(frequenciesList.ToArray(), "frequency", folder + "\\Output Channel Equalization - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + eqFRF.Name + " - Equalization Spectra.mat",false);
                            for (int i = 0; i < autoSpectrumData.Length; i++)
                            {
                                // Each spectrum is stored under "data_" plus its name with spaces
                                // replaced, so "Output 1" becomes "data_Output_1".
                                Export.MatlabBinaryArray(autoSpectrumData[i].Amplitude, "data_" + autoSpectrumData[i].Name.Replace(" ", "_"), folder + "\\Output Channel Equalization - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + eqFRF.Name + " - Equalization Spectra.mat", true);
                            }

                            // FRF
                            Vector<System.Numerics.Complex> tmpFRF = Vector<System.Numerics.Complex>.Build.Dense(frequenciesList.Count);
                            for (int n = 0; n < frequenciesList.Count; n++)
                            {
                                tmpFRF[n] = new System.Numerics.Complex(eqFRF.Real[n], eqFRF.Imaginary[n]);
                            }

                            Export.MatlabBinaryArray(eqFRF.Frequencies, "frequency", folder + "\\Output Channel Equalization - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + eqFRF.Name + " - Equalization FRF.mat",false);
                            // The FRF is exported as the scaled real and imaginary parts, the
                            // "real" and "imag" variables the generators read back.
                            Export.MatlabBinaryArray(tmpFRF.Real(), "real", folder + "\\Output Channel Equalization - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + eqFRF.Name + " - Equalization FRF.mat", true);
                            Export.MatlabBinaryArray(tmpFRF.Imaginary(), "imag", folder + "\\Output Channel Equalization - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + eqFRF.Name + " - Equalization FRF.mat", true);
                            if (!verify) OutputChannels[ouchanidx - 1].EQFile = "Output Channel Equalization - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + eqFRF.Name + " - Equalization FRF.mat";
                            break;
                    }
                }
                else
                {
                    FrequencyProfile frequencyProfile = null;
                    // The stepped-sine generator leaves a profile beside its WAV, under the same
                    // name with " - Frequency Profile.xml" in place of ".wav". It supplies each
                    // step's frequency and sample range.
                    if (File.Exists(genResults[ouchanidx - 1].result.Replace(".wav", " - Frequency Profile.xml")))
                    {
                        System.Xml.Serialization.XmlSerializer frequencyProfileSerializer = new System.Xml.Serialization.XmlSerializer(typeof(FrequencyProfile));
                        using (StreamReader profileReader = new StreamReader(genResults[ouchanidx - 1].result.Replace(".wav", " - Frequency Profile.xml")))
                        {
                            frequencyProfile = frequencyProfileSerializer.Deserialize(profileReader) as FrequencyProfile;
                        }
                    }
                    
                    // All per-step arrays have one slot per profile step. Steps skipped below keep
                    // their default zero values.
                    frequency = new double[frequencyProfile.FrequencySteps.Count];
                    System.Numerics.Complex[] signalInTDFTArray = new System.Numerics.Complex[frequencyProfile.FrequencySteps.Count];
                    System.Numerics.Complex[] signalOutTDFTArray = new System.Numerics.Complex[frequencyProfile.FrequencySteps.Count];
                    double[] frfrealArray = new double[frequencyProfile.FrequencySteps.Count];
                    double[] frfimaginaryArray = new double[frequencyProfile.FrequencySteps.Count];

                    for (int n = 0; n < frequencyProfile.FrequencySteps.Count; n++)
                    {
                        FrequencyStep tmpStep = frequencyProfile.FrequencySteps[n];
                        frequency[n] = tmpStep.Frequency;
                        Console.Write("\rFrequency: " + frequency[n].ToString("0.000") + " Hz - Step " + (n + 1).ToString() + "/" + frequencyProfile.FrequencySteps.Count.ToString() + "                                         ");

                        int numSamplesIn23 = 0;
                        // The last step runs to the end of the recording, minus one period and one
                        // sample. For example, 480000 frames, SampleStart 470000 and 1000 Hz at
                        // 48000 Hz (48-sample period) give 9951 samples. Other steps use SampleEnd
                        // − SampleStart + 1 inclusive, so 1000..1999 gives 1000.
                        if (n == frequencyProfile.FrequencySteps.Count-1)
                        {
                            numSamplesIn23 = (int)numSamplesIn - tmpStep.SampleStart - (int)(deviceCapabilities.SampleRate / frequency[n]) - 1;
                        }
                        else
                        {
                            numSamplesIn23 = tmpStep.SampleEnd - tmpStep.SampleStart + 1;
                        }

                        // Odd lengths are reduced by one, so 9951 becomes 9950.
                        if (numSamplesIn23 % 2 != 0) numSamplesIn23--;                        

                        // A step with no samples left is skipped, and its fitted values stay zero.
                        if (numSamplesIn23 > 0)
                        {
                            Matrix<double> signal = Matrix<double>.Build.Dense(numSamplesIn23, 2);

                            float[] tmpStepSignal = new float[2 * numSamplesIn23];
                            // The step's first frame is converted to bytes, 8 per stereo frame.
                            // Both channels are then deinterleaved as in the FFT path: column 0
                            // input, column 1 drive.
                            readerIn.Position = 2 * 4 * tmpStep.SampleStart;
                            inIn.Read(tmpStepSignal, 0, 2 * numSamplesIn23);

                            // Read data
                            for (int i = 0; i < 2 * numSamplesIn23; i++)
                            {
                                int idx1 = i % 2;
                                int idx2 = i / 2;
                                signal[idx2, idx1] = tmpStepSignal[i];
                            }

                            // Calculate FRF
                            Matrix<double> M = Matrix<double>.Build.Dense(numSamplesIn23, 2);
                            Matrix<double> result = Matrix<double>.Build.Dense(2, 1);
                            for (int i = 0; i < numSamplesIn23; i++)
                            {
                                // The design matrix holds one cosine and one sine column at the
                                // step frequency. Time restarts at 0 for each step, so the phase
                                // is taken from the step's first sample, the same for both
                                // channels.
                                M[i, 0] = Math.Cos(2 * Math.PI * frequency[n] * i / deviceCapabilities.SampleRate);
                                M[i, 1] = Math.Sin(2 * Math.PI * frequency[n] * i / deviceCapabilities.SampleRate);                                
                            }

                            // The normal equations (MᵀM)⁻¹Mᵀy give the a, b that best fit y ≈
                            // a·cos + b·sin. They are stored as the complex value a + ib, first
                            // for the input column and then for the drive column.
                            result = M.Transpose().Multiply(M).Inverse().Multiply(M.Transpose().Multiply(signal.Column(0).ToColumnMatrix()));
                            signalInTDFTArray[n] = new System.Numerics.Complex(result[0, 0], result[1, 0]);

                            result = M.Transpose().Multiply(M).Inverse().Multiply(M.Transpose().Multiply(signal.Column(1).ToColumnMatrix()));
                            signalOutTDFTArray[n] = new System.Numerics.Complex(result[0, 0], result[1, 0]);
                        }
                    }
                    // The spectra and the H1 FRF are computed from one complex amplitude per step
                    // rather than from FFT bins. H1 is given the input-drive cross spectrum and
                    // the input autospectrum.
                    double[] ampIn = SignalProcessing.Library.AutoSpectrum.CalculateBasedOnHarmonic(signalInTDFTArray);
                    double[] ampOut = SignalProcessing.Library.AutoSpectrum.CalculateBasedOnHarmonic(signalOutTDFTArray);

                    System.Numerics.Complex[] crossArray = SignalProcessing.Library.CrossSpectrum.CalculateBasedOnHarmonic(signalInTDFTArray, signalOutTDFTArray);
                    System.Numerics.Complex[] frf1Array = SignalProcessing.Library.FRF.Calculate_H1(crossArray, ampIn);

                    for (int n = 0; n < frequencyProfile.FrequencySteps.Count; n++)
                    {
                        frfrealArray[n] = frf1Array[n].Real;
                        frfimaginaryArray[n] = frf1Array[n].Imaginary;
                    }
                    readerIn.Close();
                    readerIn.Dispose();
                    readerIn = null;

                    // The spectra entries follow the FFT path's layout: output-named entry holds
                    // the drive, input-named entry holds the recording, on the step frequencies.
                    AutoSpectrumData[] autoSpectrumData = new AutoSpectrumData[2];
                    autoSpectrumData[0] = new AutoSpectrumData(OutputChannels[ouchanidx - 1].Name, frequency.ToArray());
                    autoSpectrumData[0].Comment1 = "Output Channel Equalization";
                    string unit = OutputChannels[ouchanidx - 1].SensitivityUnit.Replace("/V", "");
                    unit = unit.Replace("²", "^2");
                    if (unit.Contains("/") && !unit.StartsWith("(") && !unit.EndsWith(")"))
                    {
                        unit = "(" + unit + ")";
                    }
                    autoSpectrumData[0].Comment2 = "Autospectrum - Power [" + unit + "^2]";
                    autoSpectrumData[0].Amplitude = ampOut;                    
                    autoSpectrumData[1] = new AutoSpectrumData(InputChannels[inchanidx - 1].Name, frequency.ToArray());
                    autoSpectrumData[1].Comment1 = "Output Channel Equalization";
                    unit = InputChannels[inchanidx - 1].SensitivityUnit.Replace("mV/", "");
                    unit = unit.Replace("²", "^2");
                    if (unit.Contains("/") && !unit.StartsWith("(") && !unit.EndsWith(")"))
                    {
                        unit = "(" + unit + ")";
                    }
                    autoSpectrumData[1].Comment2 = "Autospectrum - Power [" + unit + "^2]";
                    autoSpectrumData[1].Amplitude = ampIn;

                    FRFData eqFRF = new FRFData(OutputChannels[ouchanidx - 1].Name + " - " + InputChannels[inchanidx - 1].Name, frequency, frfrealArray, frfimaginaryArray);
                    eqFRF.Comment1 = "Output Channel Equalization";
                    eqFRF.Comment2 = "EQ FRF - " + OutputChannels[ouchanidx - 1].SignalType.ToString();

                    string unitOut = OutputChannels[ouchanidx - 1].SensitivityUnit.Replace("/V", "");
                    unitOut = unitOut.Replace("²", "^2");
                    if (unitOut.Contains("/") && !unitOut.StartsWith("(") && !unitOut.EndsWith(")"))
                    {
                        unitOut = "(" + unitOut + ")";
                    }
                    string unitIn = InputChannels[inchanidx - 1].SensitivityUnit.Replace("mV/", "");
                    unitIn = unitIn.Replace("²", "^2");
                    if (unitIn.Contains("/") && !unitIn.StartsWith("(") && !unitIn.EndsWith(")"))
                    {
                        unitIn = "(" + unitIn + ")";
                    }

                    switch (OutputChannels[ouchanidx - 1].SignalType)
                    {
                        case GeneratorSignalType.White:
                        case GeneratorSignalType.Pink:
                            double level = 20 * Math.Log10(OutputChannels[ouchanidx - 1].Random.Level / OutputChannels[ouchanidx - 1].dBRef);
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Level: " + OutputChannels[ouchanidx - 1].Random.Level.ToString() + " " + unitOut + " rms - " + level.ToString("0.00") + " dB rms (" + OutputChannels[ouchanidx - 1].dBRef.ToString() + " " + unitOut + ")";
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Frequency range: " + equalizationSettings.FrequencyStart.ToString() + " Hz - " + equalizationSettings.FrequencyEnd.ToString() + " Hz";
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Duration: " + OutputChannels[ouchanidx - 1].Random.Duration.ToString() + " s";
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Scaling frequency: " + equalizationSettings.ReferenceFrequency.ToString() + " Hz";
                            break;
                        case GeneratorSignalType.Sweep:
                            level = 20 * Math.Log10(OutputChannels[ouchanidx - 1].SweepSine.Level / OutputChannels[ouchanidx - 1].dBRef);
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Level: " + OutputChannels[ouchanidx - 1].SweepSine.Level.ToString() + " " + unitOut + " rms - " + level.ToString("0.00") + " dB rms (" + OutputChannels[ouchanidx - 1].dBRef.ToString() + " " + unitOut + ")";
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Frequency range: " + equalizationSettings.FrequencyStart.ToString() + " Hz - " + equalizationSettings.FrequencyEnd.ToString() + " Hz";
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Sweep mode: " + OutputChannels[ouchanidx - 1].SweepSine.SweepMode.ToString();
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Duration: " + OutputChannels[ouchanidx - 1].SweepSine.SweepTime.ToString() + " s";
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Scaling frequency: " + equalizationSettings.ReferenceFrequency.ToString() + " Hz";
                            break;
                        case GeneratorSignalType.Step:
                            level = 20 * Math.Log10(OutputChannels[ouchanidx - 1].StepSine.Level / OutputChannels[ouchanidx - 1].dBRef);
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Level: " + OutputChannels[ouchanidx - 1].StepSine.Level.ToString() + " " + unitOut + " rms - " + level.ToString("0.00") + " dB rms (" + OutputChannels[ouchanidx - 1].dBRef.ToString() + " " + unitOut + ")";
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Frequency range: " + equalizationSettings.FrequencyStart.ToString() + " Hz - " + equalizationSettings.FrequencyEnd.ToString() + " Hz";
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Resolution: " + OutputChannels[ouchanidx - 1].StepSine.ResolutionType.ToString();
                            if (OutputChannels[ouchanidx - 1].StepSine.ResolutionType == StepSineResolutionType.UserDefined)
                            {
                                eqFRF.Comment2 = eqFRF.Comment2 + " - Step mode: " + OutputChannels[ouchanidx - 1].StepSine.StepMode.ToString();
                                switch (OutputChannels[ouchanidx - 1].StepSine.StepMode)
                                {
                                    case ScanningModeType.Linear:
                                        eqFRF.Comment2 = eqFRF.Comment2 + " - Step increment: " + OutputChannels[ouchanidx - 1].StepSine.StepIncrement.ToString() + " Hz";
                                        break;
                                    case ScanningModeType.Logarithmic:
                                        eqFRF.Comment2 = eqFRF.Comment2 + " - Step increment: " + OutputChannels[ouchanidx - 1].StepSine.StepIncrement.ToString() + " steps/decade";
                                        break;
                                    case ScanningModeType.Octaves:
                                        eqFRF.Comment2 = eqFRF.Comment2 + " - Step increment: " + OutputChannels[ouchanidx - 1].StepSine.StepIncrement.ToString() + " steps/octave";
                                        break;
                                }
                                eqFRF.Comment2 = eqFRF.Comment2 + " - Settling periods: " + OutputChannels[ouchanidx - 1].StepSine.SettlingPeriods.ToString();
                            }
                            else
                            {
                                eqFRF.Comment2 = eqFRF.Comment2 + " - Min cycles: " + OutputChannels[ouchanidx - 1].StepSine.MinCycles.ToString();
                                eqFRF.Comment2 = eqFRF.Comment2 + " - Min duration: " + OutputChannels[ouchanidx - 1].StepSine.MinDuration.ToString() + " s";
                            }
                            eqFRF.Comment2 = eqFRF.Comment2 + " - Scaling frequency: " + equalizationSettings.ReferenceFrequency.ToString() + " Hz";
                            break;
                        // Streamed waveforms add nothing to Comment2 in this path.
                        case GeneratorSignalType.WaveformStreaming:
                            break;
                    }

                    double[] ampTmp = eqFRF.GetAmplitude();
                    double[] phaTmp = eqFRF.GetPhase(true);

                    if (equalizationSettings.ReferenceFrequency != -1 && equalizationSettings.ReferenceFrequency > 0)
                    {
                        double frequencyLow;
                        int idxLow;
                        double frequencyHigh;
                        int idxHigh;
                        // The step frequencies ascend when FrequencyStart < FrequencyEnd;
                        // otherwise the predicates are mirrored for a descending list. With [2000,
                        // 1010, 1000, 500] and reference 1005, frequencyLow is 1010 and
                        // frequencyHigh 1000, and the interpolation formula still gives the
                        // amplitude at 1005.
                        if (equalizationSettings.FrequencyStart < equalizationSettings.FrequencyEnd)
                        {
                            frequencyLow = frequency.Last<double>(x => x <= equalizationSettings.ReferenceFrequency);
                            idxLow = Array.IndexOf(frequency.ToArray(), frequencyLow);

                            frequencyHigh = frequency.First<double>(x => x >= equalizationSettings.ReferenceFrequency);
                            idxHigh = Array.IndexOf(frequency.ToArray(), frequencyHigh);
                        }
                        else
                        {
                            frequencyLow = frequency.Last<double>(x => x >= equalizationSettings.ReferenceFrequency);
                            idxLow = Array.IndexOf(frequency.ToArray(), frequencyLow);

                            frequencyHigh = frequency.First<double>(x => x <= equalizationSettings.ReferenceFrequency);
                            idxHigh = Array.IndexOf(frequency.ToArray(), frequencyHigh);
                        }

                        // As in the FFT path, an exact match uses that bin and otherwise the two
                        // neighbours are interpolated. Real and imaginary parts are then divided
                        // by the result.
                        double factor = 0;
                        if (frequencyLow == equalizationSettings.ReferenceFrequency)
                        {
                            factor = ampTmp[idxLow];
                        }
                        else
                        {
                            double ampLow = ampTmp[idxLow];
                            double ampHigh = ampTmp[idxHigh];
                            factor = ((ampHigh - ampLow) / (frequencyHigh - frequencyLow)) * equalizationSettings.ReferenceFrequency + (ampLow * frequencyHigh - ampHigh * frequencyLow) / (frequencyHigh - frequencyLow);
                        }

                        for (int n = 0; n < frequency.Length; n++)
                        {
                            eqFRF.Real[n] = eqFRF.Real[n] / factor;
                            eqFRF.Imaginary[n] = eqFRF.Imaginary[n] / factor;
                        }

                        ampTmp = eqFRF.GetAmplitude();
                        phaTmp = eqFRF.GetPhase(true);
                    }

                    folder = applicationSettings.DataFolder;
                    if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);                    

                    // Create date and time for the result file names
                    DateTime now = DateTime.Now;

                    // Output formats and names match the FFT path. The MATLAB spectra file here
                    // ends in " - Spectra.mat" rather than " - Equalization Spectra.mat".
                    switch (equalizationSettings.ResultFileFormatType)
                    {
                        case ResultFileFormatTypes.XML:
                            System.Xml.Serialization.XmlSerializer autoSpectrumListDataSerializer = new System.Xml.Serialization.XmlSerializer(typeof(AutoSpectrumData[]));
                            using (StreamWriter writer = new StreamWriter(folder + "\\Output Channel Equalization - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + eqFRF.Name + " - Equalization Spectra.xml", false))
                            {
                                autoSpectrumListDataSerializer.Serialize(writer, autoSpectrumData);
                            }

                            System.Xml.Serialization.XmlSerializer frfSerializer = new System.Xml.Serialization.XmlSerializer(typeof(FRFData));
                            using (StreamWriter writer = new StreamWriter(folder + "\\Output Channel Equalization - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + eqFRF.Name + " - Equalization FRF.xml", false))
                            {
                                frfSerializer.Serialize(writer, eqFRF);
                            }
                            if (!verify) OutputChannels[ouchanidx - 1].EQFile = "Output Channel Equalization - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + eqFRF.Name + " - Equalization FRF.xml";
                            break;
                        case ResultFileFormatTypes.CSV:
                            string unitXOut = unitOut;
                            string unitXIn = unitIn;

                            string strCSV = "";

                            // AutoSpectra
                            TextWriter tw = new StreamWriter(folder + "\\Output Channel Equalization - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + eqFRF.Name + " - Equalization Spectra.csv");
                            strCSV = "Name";
                            for (int i = 0; i < autoSpectrumData.Length; i++)
                            {
                                strCSV = strCSV + "," + autoSpectrumData[i].Name;
                            }
                            tw.WriteLine(strCSV);

                            strCSV = "Comment1";
                            for (int i = 0; i < autoSpectrumData.Length; i++)
                            {
                                strCSV = strCSV + "," + autoSpectrumData[i].Comment1;
                            }
                            tw.WriteLine(strCSV);

                            strCSV = "Comment2";
                            for (int i = 0; i < autoSpectrumData.Length; i++)
                            {
                                strCSV = strCSV + "," + autoSpectrumData[i].Comment2;
                            }
                            tw.WriteLine(strCSV);
                            tw.WriteLine();

                            strCSV = "Frequency [Hz]";
                            for (int i = 0; i < autoSpectrumData.Length; i++)
                            {
                                string unitTmp = autoSpectrumData[i].Comment2.Replace("Autospectrum - Power [", "").Replace("]", "");
                                strCSV = strCSV + ",Amplitude [" + unitTmp + "]";
                            }
                            tw.WriteLine(strCSV);

                            
                            // One row per profile step, with the autospectrum values in entry
                            // order after the frequency.
                            for (int n = 0; n < frequency.Length; n++)
                            {
                                strCSV = frequency[n].ToString();
                                for (int i = 0; i < autoSpectrumData.Length; i++)
                                {
                                    strCSV = strCSV + "," + autoSpectrumData[i].Amplitude[n].ToString();
                                }
                                
                                tw.WriteLine(strCSV);
                            }
                            tw.Flush();
                            tw.Close();
                            tw = null;

                            // FRF
                            tw = new StreamWriter(folder + "\\Output Channel Equalization - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + eqFRF.Name + " - Equalization FRF.csv");


                            tw.WriteLine("Name," + eqFRF.Name);
              
                            tw.WriteLine("Comment1," + eqFRF.Comment1);

                            tw.WriteLine("Comment2," + eqFRF.Comment2);

                            tw.WriteLine();
                            tw.WriteLine("Frequency [Hz],Real [" + unitXOut + "/" + unitXIn + "],Imaginary [" + unitXOut + "/" + unitXIn + "],Amplitude [" + unitXOut + "/" + unitXIn + "],Phase [degrees]");

                            for (int n = 0; n < frequency.Length; n++)
                            {
                                strCSV = (frequency[n]).ToString() + ",";
                                strCSV = strCSV + (eqFRF.Real[n]).ToString() + ",";
                                strCSV = strCSV + (eqFRF.Imaginary[n]).ToString() + ",";
                                strCSV = strCSV + (ampTmp[n]).ToString() + ",";
                                strCSV = strCSV + (phaTmp[n]).ToString();

                                tw.WriteLine(strCSV);
                            }
                            tw.Flush();
                            tw.Close();
                            tw = null;
                            if (!verify) OutputChannels[ouchanidx - 1].EQFile = "Output Channel Equalization - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + eqFRF.Name + " - Equalization FRF.csv";
                            break;
                        case ResultFileFormatTypes.MATLAB:
                            // AutoSpectra                            
                            Export.MatlabBinaryArray(frequency, "frequency", folder + "\\Output Channel Equalization - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + eqFRF.Name + " - Spectra.mat",false);
                            for (int i = 0; i < autoSpectrumData.Length; i++)
                            {
                                Export.MatlabBinaryArray(autoSpectrumData[i].Amplitude, "data_" + autoSpectrumData[i].Name.Replace(" ", "_"), folder + "\\Output Channel Equalization - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + eqFRF.Name + " - Spectra.mat", true);
                            }

                            // FRF
                            Vector<System.Numerics.Complex> tmpFRF = Vector<System.Numerics.Complex>.Build.Dense(frequency.Length);
                            for (int n = 0; n < frequency.Length; n++)
                            {
                                tmpFRF[n] = new System.Numerics.Complex(eqFRF.Real[n], eqFRF.Imaginary[n]);
                            }

                            Export.MatlabBinaryArray(eqFRF.Frequencies, "frequency", folder + "\\Output Channel Equalization - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + eqFRF.Name + " - Equalization FRF.mat",false);
                            Export.MatlabBinaryArray(tmpFRF.Real(), "real", folder + "\\Output Channel Equalization - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + eqFRF.Name + " - Equalization FRF.mat", true);
                            Export.MatlabBinaryArray(tmpFRF.Imaginary(), "imag", folder + "\\Output Channel Equalization - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + eqFRF.Name + " - Equalization FRF.mat", true);
                            if (!verify) OutputChannels[ouchanidx - 1].EQFile = "Output Channel Equalization - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + eqFRF.Name + " - Equalization FRF.mat";
                            break;
                    }
                }

                Console.WriteLine();

                // The output channel list is saved after every successful measurement, including
                // verify runs, whose EQFile is unchanged.
                System.Xml.Serialization.XmlSerializer outputChannelListSerializer = new System.Xml.Serialization.XmlSerializer(typeof(List<OutputChannel>));
                using (StreamWriter writer = new StreamWriter(userAppDataPath + "\\Output Channels.xml", false))
                {
                    outputChannelListSerializer.Serialize(writer, OutputChannels);
                }

                Console.WriteLine();

                // With verify set, the printed file is the channel's earlier EQFile, not the file
                // written by this run.
                Console.WriteLine("Output channel " + ouchanidx.ToString() + " equalized. Equalization file is " + OutputChannels[ouchanidx - 1].EQFile);
                Console.WriteLine();
            }            
        }    
    }
}
