/*
 * Polls a queue of interleaved raw input buffers, scales each sample per channel into the shared
 * timeSignalIn array, packs active channels' values into timeSignalInFloat, and appends that block
 * to each enabled sample writer.
 */
using NAudio.Wave;
using System;
using MathNet.Numerics.LinearAlgebra;
using System.Management;
using System.Linq;
using Convert = System.Convert;

namespace PriraTo
{
    internal partial class Program
    {
        private static void processWaveformStreamingTestData()
        {
            // Polls without waiting and stops once processDataThreadRunning is cleared.
            while (processDataThreadRunning)
            {
                if (circularBufferIn.Count != 0)
                {
                    dataIn = circularBufferIn.Dequeue();

                    Matrix<float> time_signalOutMatrixFloat = Matrix<float>.Build.Dense(deviceCapabilities.BufferSize, InputChannels.Count);
                    int activeChannel = 0;
                    // dataIn is interleaved by channel: with 2 channels, i = 5 maps to channel 1,
                    // sample 2.
                    for (int i = 0; i < InputChannels.Count * deviceCapabilities.BufferSize; i++)
                    {
                        int currentChannel = i % InputChannels.Count;
                        int currentSample = i / InputChannels.Count;
                        // With VMax 10 and Sensitivity 100, the factor is 10 / 0.1 = 100.
                        timeSignalIn[currentSample, currentChannel] = dataIn[i] * InputChannels[currentChannel].VMax / (InputChannels[currentChannel].Sensitivity / 1000d);
                        time_signalOutMatrixFloat[currentSample, currentChannel] = Convert.ToSingle(timeSignalIn[currentSample, currentChannel]);
                        if(InputChannels[currentChannel].IsActive)
                        {
                            timeSignalInFloat[activeChannel] = Convert.ToSingle(timeSignalIn[currentSample, currentChannel]);
                            // activeChannel is not reset per sample, so timeSignalInFloat holds
                            // every sample's active-channel values, still interleaved.
                            activeChannel++;
                        }
                    }


                    // Each flag is checked on its own, so both writers may receive the same block.
                    if (recording)
                    {
                        _writerIn.WriteSamples(timeSignalInFloat, 0, timeSignalInFloat.Length);
                    }

                    if(waveformStreamingTestSettings.Recording)
                    {
                        recordingWriterIn.WriteSamples(timeSignalInFloat, 0, timeSignalInFloat.Length);
                    }
                    
                }
            }
        }

    }
}
