using System;
using System.Linq;
using NAudio.Wave;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.IntegralTransforms;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Factorization;
using NAudio.Mixer;
using Hdf5DotNetTools;

namespace PriraTo
{
    public partial class Engine:IDisposable
    {
        /* Waveform streaming test thread
         * General workflow: processDataThreadRunning
         * - Dequeue data buffer stream
         * - Scale count values of every input channel based on input channel settings
         * - Fill channel data matrix with the active inputs
         * - Write the active inputs to the wave files while recording
         */
        private void processWaveformStreamingTestData()
        {
            // Busy-polls the queue without sleeping or blocking, so this thread spins while
            // processDataThreadRunning is true and no buffer is queued.
            while (processDataThreadRunning)
            {
                if (circularBufferIn.Count != 0)
                {
                    dataIn = circularBufferIn.Dequeue();

                    // Sized once on first use; later changes to BufferSize or the active channel
                    // count are not reflected here.
                    if (recdata == null)
                        recdata = Matrix<float>.Build.Dense(deviceCapabilities.BufferSize, activeInputs.Count);
                    int _k = 0;
                    int _p = 0;
                    // dataIn is interleaved frame by frame: with 4 channels, i = 9 is channel k =
                    // 1 of frame p = 2.
                    for (var i = 0; i < InputChannels.Count * deviceCapabilities.BufferSize; i++)
                    {
                        var k = i % InputChannels.Count;
                        var p = i / InputChannels.Count;

                        //Scale input data with full scale voltage and sensitivity
                        timeSignalIn[p, k] = dataIn[i] * InputChannels[k].VMax / (InputChannels[k].Sensitivity / 1000);

                        //Fill data matrix with the active inputs
                        if (InputChannels[k].IsActive)
                        {
                            recdata[p, _k] = Convert.ToSingle(timeSignalIn[p, k]);
                            // _p never resets, so timeSignalInFloat holds the active channels
                            // interleaved across all frames, which is the order WriteSamples
                            // expects.
                            timeSignalInFloat[_p] = Convert.ToSingle(timeSignalIn[p, k]);
                            _k++;
                            _p++;
                        }

                        // After the last channel of a frame, restart the active-column index for
                        // the next row.
                        if (k == InputChannels.Count - 1)
                        {
                            _k = 0;
                        }
                    }

                    //Write wav files
                    if (recording)
                    {
                        _writerIn.WriteSamples(timeSignalInFloat, 0, timeSignalInFloat.Length);
                    }

                    if (waveformStreamingTestSettings.Recording)
                    {
                        recordingWriterIn.WriteSamples(timeSignalInFloat, 0, timeSignalInFloat.Length);
                    }
                }
            }
        }

    }
}
