/*
 * Polls the input queue while processDataThreadRunning is set, scaling each dequeued interleaved
 * buffer into timeSignalIn. Samples of active channels are also packed into recdata and
 * timeSignalInFloat, and timeSignalInFloat goes to whichever writers are enabled.
 */
using System;
using System.Linq;
using NAudio.Wave;
using Hdf5DotNetTools;
using MathNet.Numerics.LinearAlgebra;

using System.Windows.Forms;
using static MathNet.Numerics.LinearAlgebra.Matrix<float>;

namespace PriraTo
{
    public partial class Engine : IDisposable
    {
        private void processSweptSineTestData()
        {
            while (processDataThreadRunning)
            {
                if (circularBufferIn.Count != 0)
                {
                    dataIn = circularBufferIn.Dequeue();
                    // Sized once, on the first buffer: a row per frame and a column per active
                    // input.
                    if (recdata == null)
                        recdata = Build.Dense(deviceCapabilities.BufferSize, activeInputs.Count);

                    int j = 0;
                    int count = 0;
                    for (int i = 0; i < InputChannels.Count * deviceCapabilities.BufferSize; i++)
                    {
                        // Input is interleaved by frame, so with 3 channels i = 7 gives channel 1
                        // of frame 2.
                        int tempX = i % InputChannels.Count;
                        int tempY = i / InputChannels.Count;
                        // Raw sample times VMax, divided by Sensitivity/1000; VMax 10 and
                        // Sensitivity 100 give a factor of 100.
                        timeSignalIn[tempY, tempX] = dataIn[i] * InputChannels[tempX].VMax / ((InputChannels[tempX].Sensitivity / 1000d));

                        if (InputChannels[tempX].IsActive)
                        {
                            recdata[tempY, j] = Convert.ToSingle(timeSignalIn[tempY, tempX]);
                            timeSignalInFloat[count] = Convert.ToSingle(timeSignalIn[tempY, tempX]);
                            j++;
                            count++;
                        }

                        // j restarts at 0 after each frame's last channel, but count does not, so
                        // timeSignalInFloat holds active samples interleaved across the whole
                        // buffer.
                        if (tempX == (InputChannels.Count - 1))
                            j = 0;
                    }

                    if (recording)
                    {
                        _writerIn.WriteSamples(timeSignalInFloat, 0, timeSignalInFloat.Length);

                    }

                    if (sweptSineTestSettings.Recording)
                    {
                        recordingWriterIn.WriteSamples(timeSignalInFloat, 0, timeSignalInFloat.Length);
                    }

                }
            }

        }
        
    }

}
