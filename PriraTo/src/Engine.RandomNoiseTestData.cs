/*
 * Drains interleaved sample blocks from circularBufferIn while processDataThreadRunning is set,
 * and scales each sample by its channel's VMax and by Sensitivity divided by 1000. Active channels
 * are copied into the recdata matrix and into a flat float array. That array is written to one or
 * both recorders, depending on which flags are set.
 */
using System;
using System.Linq;
using System.Management;
using System.Windows.Forms;
using LibUsbDotNet;
using LibUsbDotNet.Descriptors;
using LibUsbDotNet.Main;
using NAudio.Wave;
using System.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace PriraTo
{
    public partial class Engine : IDisposable
    {
        #region process data
        private void processRandomNoiseTestData()
        {
            while (processDataThreadRunning)
            {
                // With an empty queue the loop does not wait; it checks again straight away.
                if (circularBufferIn.Count != 0)
                {
                    // read buffer
                    dataIn = circularBufferIn.Dequeue();

                    // create a new matrix including the processed time signals only of active channels
                    if (recdata == null)
                        recdata = Matrix<float>.Build.Dense(deviceCapabilities.BufferSize, activeInputs.Count);

                    int colidx = 0;
                    int jj = 0;

                    // Samples are interleaved frame by frame. With 4 channels, index 9 gives
                    // channel i=1 and frame j=2.
                    for (int index = 0; index < InputChannels.Count * deviceCapabilities.BufferSize; index++)
                    {
                        // some variables
                        int i = index % InputChannels.Count;
                        int j = index / InputChannels.Count;

                        // processed time signals including the sensitivity of the microphones
                        timeSignalIn[j, i] = dataIn[index] * InputChannels[i].VMax / (InputChannels[i].Sensitivity / 1000.0);

                        // create a new matrix including the processed time signals only of active channels
                        if (InputChannels[i].IsActive)
                        {
                            // colidx returns to 0 after the last channel of each frame, so it
                            // counts only the active columns within that frame.
                            recdata[j, colidx] = Convert.ToSingle(timeSignalIn[j, i]);
                            // jj never resets, so with 2 of 4 channels active and a BufferSize of
                            // 256, 512 values are filled.
                            timeSignalInFloat[jj] = Convert.ToSingle(timeSignalIn[j, i]);
                            colidx++;
                            jj++;
                        }

                        if (i == InputChannels.Count - 1)
                            colidx = 0;

                    }

                    // Both writers receive the same whole array.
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
        #endregion

    }
}
