/*
 * Runs a consumer loop that takes raw interleaved sample buffers from circularBufferIn, scales
 * each sample per input channel into timeSignalIn, and packs the samples of active channels into
 * timeSignalInFloat. That packed array then goes to _writerIn when recording is set and to
 * recordingWriterIn when the swept sine test records.
 */
using System;
using System.Linq;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using MathNet.Numerics.LinearAlgebra; // import for matrix control
using MathNet.Numerics.LinearAlgebra.Double; // import for matrix control
using NAudio.Wave;
using System.Runtime.CompilerServices;

namespace PriraTo
{
    internal partial class Program
    {
        private static void processSweptSineTestData()
        {
            // The loop ends only when processDataThreadRunning becomes false; an empty queue just
            // skips the pass.
            while (processDataThreadRunning)
            {
                if (circularBufferIn.Count != 0)
                {
                    dataIn = circularBufferIn.Dequeue();

                    MathNet.Numerics.LinearAlgebra.Matrix<float> InputSignalMatrix = MathNet.Numerics.LinearAlgebra.Matrix<float>.Build.Dense(deviceCapabilities.BufferSize, InputChannels.Count);

                    int id = 0;
                    // Perform signal conditioning
                    for (int k = 0; k < InputChannels.Count * deviceCapabilities.BufferSize; k++) // k=0
                    {
                        // Samples are interleaved by channel: with 2 channels, k = 5 gives channel
                        // j = 1 and frame i = 2.
                        int j = (int)(k % InputChannels.Count);
                        int i = (int)(k / InputChannels.Count);

                        timeSignalIn[i, j] = dataIn[k] * InputChannels[j].VMax / (InputChannels[j].Sensitivity / 1000d);
                        InputSignalMatrix[i, j] = Convert.ToSingle(timeSignalIn[i, j]);

                        if (InputChannels[j].IsActive == true)
                        {
                            // id restarts at 0 for each buffer, so inactive channels are left out
                            // and active samples stay packed in frame-then-channel order.
                            timeSignalInFloat[id] = Convert.ToSingle(timeSignalIn[i, j]);
                            id++;
                        }
                    }

                    // write data to file
                    if (recording == true)
                        _writerIn.WriteSamples(timeSignalInFloat, 0, timeSignalInFloat.Length);

                    // Write data to file for Swept Sine Test
                    if (sweptSineTestSettings.Recording == true)
                        recordingWriterIn.WriteSamples(timeSignalInFloat, 0, timeSignalInFloat.Length);


                }

            }
        }

    }
}
