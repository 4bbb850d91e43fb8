/*
 * Calibrates one output channel by playing its generator signal through ASIO while capturing one
 * input channel, averaging the captured spectrum with FFT processing, and scaling the output
 * channel's sensitivity by the ratio of measured to requested level at the target frequency.
 * OutputChannelCalibration runs on the caller's thread: it selects the output, checks the
 * generators, saves the analysis settings, starts a worker thread and then the device, and polls
 * progress until the duration has elapsed. Buffers queued in circularBufferIn are drained by
 * processOutputChannelCalibrationData, which converts them to physical units, optionally records
 * them and assembles FFT blocks. The two threads share calibSignal, calibIdx, calibRatio, the
 * sample arrays and processDataThreadRunning, so the worker must be set up and started before
 * playback begins.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using HDF.PInvoke;
using Hdf5DotNetTools;
using System.Diagnostics;
using NAudio.Wave;
using SignalProcessing.Library;
using MathNet.Numerics.LinearAlgebra;
using System.IO;
using System.Xml.Serialization;
using System.Linq;

namespace PriraTo
{
    public partial class Engine : IDisposable
    {
        #region Calibration
        //OutputCalibration
        private bool OutputChannelCalibration(OutputCalibrationSettings outputCalibrationSettings, int inchanidx, int ouchanidx)
        {
            // Channel indices passed in are 1-based, so only the list entry at ouchanidx - 1 is
            // made active and every other output is deactivated.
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

            // The generator results are indexed like OutputChannels, and the selected entry must
            // report both a found EQ file and an acceptable peak before anything is played.
            var genresult = PrepareGenerators(true);

            if (!genresult[ouchanidx - 1].eqfound)
            {
                OnFeedback("ERROR", "The EQ file for " + OutputChannels[ouchanidx - 1].Name + " doesn't exist.");
                OnFeedback("ERROR", "Operation canceled.");
                return false;
            }
            if (!genresult[ouchanidx - 1].succeed)
            {
                // The peak is multiplied by the channel's VMax, so the message reports it in volts
                // against the channel's limit.
                OnFeedback("ERROR", "The output signal maximum peak value is " + (genresult[ouchanidx - 1].peak * OutputChannels[ouchanidx - 1].VMax).ToString("0.00") + " V. It exceeds " + OutputChannels[ouchanidx - 1].VMax.ToString() + " V.");
                OnFeedback("ERROR", "You should reduce the level of the output signal.");
                OnFeedback("ERROR", "Operation canceled.");
                return false;
            }

            // Analysis settings are forced to flat-top weighting and linear averaging with no
            // overlap, spread over the whole test duration. They are written over whatever the
            // caller passed in before being saved.
            outputCalibrationSettings.AnalysisFFTSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
            outputCalibrationSettings.AnalysisFFTSettings.ResponseWeightingType = WeightingTypes.Flattop;
            outputCalibrationSettings.AnalysisFFTSettings.AveragingType = AveragingTypes.Linear;
            outputCalibrationSettings.AnalysisFFTSettings.Overlap = 0;
            outputCalibrationSettings.AnalysisFFTSettings.AveragingTime = outputCalibrationSettings.Duration;
            outputCalibrationSettings.AnalysisFFTSettings.ExpAveragingTime = outputCalibrationSettings.Duration;

            // The settings file is overwritten rather than appended, so it always holds the
            // settings of the latest calibration.
            var serializer = new XmlSerializer(typeof(OutputCalibrationSettings));
            using (var stream = new StreamWriter(userAppDataPath + "\\Output Calibration Settings.xml", false))
            {
                serializer.Serialize(stream, outputCalibrationSettings);
            }

            outputCalibrationProcessing = new NISOFFTProcessing(outputCalibrationSettings.AnalysisFFTSettings);

            // totalAverages drives the progress display and stops result updates once the
            // processor counts past it.
            totalAverages = outputCalibrationProcessing.Settings.Averages;

            calibSignal = Vector<double>.Build.Dense(outputCalibrationSettings.AnalysisFFTSettings.BlockSize);
            calibIdx = 0;
            // calibRatio is the number of device buffers that make up one FFT block; for example,
            // a block size of 8192 with a buffer size of 512 gives 16.
            calibRatio = outputCalibrationSettings.AnalysisFFTSettings.BlockSize / deviceCapabilities.BufferSize;

            processDataThread = new Thread(() => processOutputChannelCalibrationData(inchanidx));

            timeSignalIn = new double[deviceCapabilities.BufferSize, 1];
            timeSignalInFloat = new float[deviceCapabilities.BufferSize];

            this.circularBufferIn = new CircularBuffer<float[]>(1000);

            // The flag is set before the thread starts so that the worker's loop does not exit on
            // its first check.
            processDataThreadRunning = true;
            processDataThread.Start();

            asioOut = new AsioOut(SelectedDevice);
            // The offsets select one physical input and one physical output, matching the single
            // recording channel passed to InitRecordAndPlayback.
            asioOut.InputChannelOffset = inchanidx - 1;
            asioOut.ChannelOffset = ouchanidx - 1;

            if (recording)
            {
                var outFormat =
                    WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, 1);
                string recordfilename = userAppDataPath + "\\Working Data\\Input Channel " + InputChannels[inchanidx - 1].Number.ToString() + " Output Calibration Recording.wav";
                _writerIn = new WaveFileWriter(recordfilename, outFormat);
            }
            asioOut.InitRecordAndPlayback(waveProviderGen[ouchanidx - 1], 1, (int)deviceCapabilities.SampleRate);

            interleavedSamplesIn = new float[deviceCapabilities.BufferSize];

            var sw = new Stopwatch();

            // The handler is attached before Play so that the first buffers delivered by the
            // device are not lost.
            asioOut.AudioAvailable += AsioOut_AudioAvailable;
            asioOut.Play();
            sw.Start();

            int lastaveIdx = 0;
            // The loop polls without sleeping and pushes new spectra only when the average count
            // has changed and has not passed totalAverages.
            do
            {
                OnTimeUpdated("Time elapsed (s): ", sw.Elapsed.TotalSeconds, outputCalibrationSettings.Duration);
                OnAverageUpdated(outputCalibrationProcessing.CurrentAverageNumber, totalAverages);

                // Reading the processor's arrays while the worker updates them can throw; such a
                // pass is dropped and the next iteration tries again.
                try
                {
                    if ((outputCalibrationProcessing.CurrentAverageNumber != lastaveIdx) && (!(outputCalibrationProcessing.CurrentAverageNumber > totalAverages)))
                    {
                        OnCalibrationResultsUpdated(outputCalibrationProcessing.CurrentAverageNumber, totalAverages, sw.Elapsed.TotalSeconds,
                            outputCalibrationProcessing.TimeAxis.ToArray(), outputCalibrationProcessing.FrequencyAxis.ToArray(), outputCalibrationProcessing.TimeBlock.ToArray(),
                            SpectrumUtility.GetRMSSpectrum(outputCalibrationProcessing.ResponseAutoSpectrum.ToArray()));

                        lastaveIdx = outputCalibrationProcessing.CurrentAverageNumber;
                    }
                }
                catch
                {

                }
            }
            while (sw.Elapsed.TotalSeconds < outputCalibrationSettings.Duration);

            // Clearing the flag ends the worker's loop; the one-second pause gives it time to
            // finish its current buffer before Abort is called.
            processDataThreadRunning = false;
            
            Thread.Sleep(1000);

            processDataThread.Abort();

            OnTimeUpdated("Time elapsed (s): ", outputCalibrationSettings.Duration, outputCalibrationSettings.Duration);
            OnAverageUpdated(totalAverages, totalAverages);
            OnCalibrationResultsUpdated(totalAverages, totalAverages, outputCalibrationSettings.Duration);

            if (asioOut != null)
            {
                if ((asioOut.PlaybackState != PlaybackState.Stopped))
                {
                    sw.Stop();
                    asioOut.Stop();
                }
                asioOut.AudioAvailable -= AsioOut_AudioAvailable;
                asioOut.Dispose();
                asioOut = null;
            }
            if (recording)
            {
                _writerIn.Close();
                _writerIn.Dispose();
                _writerIn = null;
            }

            waveFileReaderGen.Close();
            waveFileReaderGen.Dispose();
            waveFileReaderGen = null;

            // Each generator provider is cast to WaveFileReader to close it; any provider for
            // which the cast or close throws is skipped.
            for (int i = 0; i < waveProviderGen.Length; i++)
            {
                try
                {
                    ((WaveFileReader)waveProviderGen[i]).Close();
                    ((WaveFileReader)waveProviderGen[i]).Dispose();
                }
                catch
                {

                }
            }
            waveProviderGen = null;
            multiplexingWaveProvider = null;

            OnFeedback("PROCESS", "Calculating new sensitivity...");
            // The target frequency is bracketed by the last bin at or below it and the first bin
            // at or above it.
            double resultfreq = outputCalibrationProcessing.FrequencyAxis.Last(x => x <= outputCalibrationSettings.Frequency);
            int resultfreqidx = Array.IndexOf(outputCalibrationProcessing.FrequencyAxis.ToArray(), resultfreq);
            double resultfreq2 = outputCalibrationProcessing.FrequencyAxis.First(x => x >= outputCalibrationSettings.Frequency);
            int resultfreqidx2 = Array.IndexOf(outputCalibrationProcessing.FrequencyAxis.ToArray(), resultfreq2);
            double resultamp = 0;
            // An exact bin match is read directly, since in that case both bracketing bins
            // coincide and the interpolation below would divide by zero.
            if (resultfreq == outputCalibrationSettings.Frequency)
            {
                resultamp = SpectrumUtility.GetRMSSpectrum(outputCalibrationProcessing.ResponseAutoSpectrum.ToArray())[resultfreqidx];
            }
            else
            {
                double spec1 = SpectrumUtility.GetRMSSpectrum(outputCalibrationProcessing.ResponseAutoSpectrum.ToArray())[resultfreqidx];
                double spec2 = SpectrumUtility.GetRMSSpectrum(outputCalibrationProcessing.ResponseAutoSpectrum.ToArray())[resultfreqidx2];
                // This is linear interpolation between the two bins; for example, bins at 995 and
                // 1005 Hz with amplitudes 0.98 and 1.02 give 4 - 3 = 1.00 at 1000 Hz.
                resultamp = (spec2 - spec1) / (resultfreq2 - resultfreq) * outputCalibrationSettings.Frequency + (spec1 * resultfreq2 - spec2 * resultfreq) / (resultfreq2 - resultfreq);
            }
            // Sensitivity is scaled by measured over requested level; for example, sensitivity 2,
            // measured 0.5 and Level 1 give 1.0. A result below the threshold leaves the stored
            // sensitivity unchanged.
            double newSensitivity = OutputChannels[ouchanidx - 1].Sensitivity * resultamp / outputCalibrationSettings.Level;
            if (newSensitivity < applicationSettings.CalibrationThreshold)
            {
                OnFeedback("ERROR", "Calculated sensitivity is too low. Please check the source.");
                OnFeedback("ERROR", "Operation canceled.");
                return false;
            }
            OutputChannels[ouchanidx - 1].Sensitivity = newSensitivity;
            // The unit is built from the input's unit, so "mV/Pa" becomes "Pa/V".
            OutputChannels[ouchanidx - 1].SensitivityUnit = InputChannels[inchanidx - 1].SensitivityUnit.Replace("mV/", "") + "/V";
            OutputChannels[ouchanidx - 1].CalibrationDate = DateTime.Now;

            return true;
        }

        /// <summary>
        /// Runs on the worker thread until processDataThreadRunning is cleared, turning each queued
        /// buffer into calibrated samples and feeding them to the FFT processor.
        /// </summary>
        private void processOutputChannelCalibrationData(int selectedchanidx)
        {
            while (processDataThreadRunning)
            {
                // When the queue is empty the loop spins straight back without waiting.
                if (circularBufferIn.Count > 0)
                {
                    dataIn = circularBufferIn.Dequeue();

                    var timedata = Vector<double>.Build.Dense(deviceCapabilities.BufferSize);
                    var rangePartitioner = Partitioner.Create(0, deviceCapabilities.BufferSize);
                    // The buffer is split into index ranges processed in parallel, and each sample
                    // index is written by exactly one range.
                    Parallel.ForEach(rangePartitioner, (range, loopState) =>
                    {
                        for (int ii = range.Item1; ii < range.Item2; ii++)
                        {
                            // Raw samples are scaled by the input's VMax to get volts, then
                            // divided by sensitivity in volts per unit. For example, 0.1 × 10 V /
                            // (50 mV/Pa / 1000) = 20 Pa.
                            timeSignalIn[ii, 0] = (dataIn[ii] * InputChannels[selectedchanidx - 1].VMax) / (InputChannels[selectedchanidx - 1].Sensitivity / 1000d);
                            timedata[ii] = timeSignalIn[ii, 0];
                            timeSignalInFloat[ii] = Convert.ToSingle(timeSignalIn[ii, 0]);
                        }
                    });

                    if (recording)
                    {
                        _writerIn.WriteSamples(timeSignalInFloat, 0, timeSignalInFloat.Length);
                    }

                    // calibIdx counts buffers already placed in calibSignal. When it reaches
                    // calibRatio the full block is processed, and the current buffer then starts
                    // the next block in slot 0. A block is processed only when the buffer after it
                    // arrives.
                    if (calibRatio > 1)
                    {
                        if (calibIdx == calibRatio)
                        {
                            outputCalibrationProcessing.OnlineProcessing(calibSignal);
                            calibSignal.Clear();
                            calibSignal.SetSubVector(0, deviceCapabilities.BufferSize, timedata);
                            calibIdx = 1;
                        }
                        else
                        {
                            // With a ratio of 4, the first four buffers fill slots 0 to 3 and
                            // leave calibIdx at 4, so the fifth buffer triggers processing.
                            calibSignal.SetSubVector(calibIdx * deviceCapabilities.BufferSize, deviceCapabilities.BufferSize, timedata);
                            calibIdx++;
                        }
                    }
                    else
                    {
                        // With a ratio of 1 or less, each device buffer is passed directly to the
                        // processor as its own block.
                        outputCalibrationProcessing.OnlineProcessing(timedata);
                    }
                }
            }
        }
        #endregion
    }
}
