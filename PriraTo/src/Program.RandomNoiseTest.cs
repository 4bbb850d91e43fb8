/*
 * Runs the engine's random noise test from the console and handles its incoming input data.
 * RandomNoiseTest routes the engine's feedback, time and average events to console output, then
 * starts the test with the program's shared settings and channels. processRandomNoiseTestData
 * loops while processDataThreadRunning is set. It takes interleaved sample buffers from
 * circularBufferIn, scales each sample per channel and passes the active channels' samples to the
 * recording writers.
 */
using System;
using MathNet.Numerics.LinearAlgebra;

namespace PriraTo
{
    internal partial class Program
    {
        /// <summary>
        /// Random noise test: the Engine's test (Engine.RandomNoiseTest.cs), run on the console's settings and
        /// channels, with its feedback and progress printed.
        /// </summary>
        private static void RandomNoiseTest(RandomNoiseTestSettings settings)
        {
            using (Engine engine = new Engine(AppDomain.CurrentDomain.BaseDirectory))
            {
                // Progress is written over one line ("\r"); the next message starts a new line.
                bool progress = false;
                engine.Feedback += (sender, e) => { Console.WriteLine((progress ? Environment.NewLine : "") + e.Message); progress = false; };
                engine.TimeUpdated += (sender, e) => { Console.Write("\r" + e.CurrentMessage + e.CurrentTime.ToString("0.00")); progress = true; };
                engine.AverageUpdated += (sender, e) => { Console.Write("\rCurrent average: " + e.CurrentAverage + " / " + e.TotalAverages); progress = true; };
                engine.RandomNoiseTest(settings, applicationSettings, deviceCapabilities, SelectedDevice, userAppDataPath, InputChannels, OutputChannels,
                                       activeInputs, activeOutputs, activeInputsString, activeChannels, crossChannels, equalizationSettings);
                // Ends a still-open progress line so later console output starts on a fresh line.
                if (progress)
                {
                    Console.WriteLine();
                }
            }
        }

        private static void processRandomNoiseTestData()
        {
            while (processDataThreadRunning)
            {
                // The queue is read only when it holds a buffer; otherwise the loop checks
                // processDataThreadRunning again.
                if (circularBufferIn.Count != 0)
                {
                    dataIn = circularBufferIn.Dequeue();

                    Matrix<float> timeSignalInMatrix =
                        Matrix<float>.Build.Dense(deviceCapabilities.BufferSize, InputChannels.Count);
                    int counterAct = 0;

                    // dataIn is interleaved by channel, so with 2 input channels, i = 5 maps to
                    // channel 1 at step 2.
                    for (int i = 0; i < InputChannels.Count * deviceCapabilities.BufferSize; i++)
                    {
                        int channelIndex = i % InputChannels.Count;
                        int step = i / InputChannels.Count;

                        // Scales the raw sample by VMax and divides by Sensitivity / 1000; with
                        // VMax 10 and Sensitivity 100, a sample of 0.5 becomes 0.5 * 10 / 0.1 =
                        // 50.
                        timeSignalIn[step, channelIndex] = dataIn[i] * InputChannels[channelIndex].VMax /
                                                           (InputChannels[channelIndex].Sensitivity / 1000d);
                        timeSignalInMatrix[step, channelIndex] = Convert.ToSingle(timeSignalIn[step, channelIndex]);
                        if (InputChannels[channelIndex].IsActive == true)
                        {
                            // counterAct packs only the active channels, keeping their interleaved
                            // step-by-step order.
                            timeSignalInFloat[counterAct] = Convert.ToSingle(timeSignalIn[step, channelIndex]);
                            counterAct++;
                        }
                    }

                    // Both writers receive the same packed buffer, and each has its own flag.
                    if (recording)
                    {
                        _writerIn.WriteSamples(timeSignalInFloat, 0, timeSignalInFloat.Length);
                    }

                    if (randomNoiseTestSettings.Recording)
                    {
                        recordingWriterIn.WriteSamples(timeSignalInFloat, 0, timeSignalInFloat.Length);
                    }
                }
            }
        }
    }
}
