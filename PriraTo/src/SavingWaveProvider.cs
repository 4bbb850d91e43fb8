/*
 * Passes audio from a source provider through unchanged while also appending each block it reads
 * to a WAV file in the source's format. The constructor creates the writer, Read feeds it, and it
 * is closed either by Dispose or by a Read call that asks for zero bytes. The isWriterDisposed
 * flag is shared by both paths, so the file is closed only once and nothing is written after
 * closing.
 */
using System;
using NAudio.Wave;

namespace PriraTo
{
    /// <summary>
    /// IWaveProvider that writes to a stream composed of what it
    /// has read from the source stream
    /// </summary>
    internal class SavingWaveProvider : IWaveProvider, IDisposable
    {
        private readonly IWaveProvider sourceWaveProvider;
        private readonly WaveFileWriter writer;
        /// <summary>
        /// Set once the writer is closed; Read checks it before writing and Dispose checks it
        /// before closing.
        /// </summary>
        private bool isWriterDisposed;

        public WaveFormat WaveFormat
        {
            get { return sourceWaveProvider.WaveFormat; }
        }

        /// <summary>
        /// Constructs a new SavingWaveProvider
        /// </summary>
        /// <param name="sourceWaveProvider">The source wave
        /// provider</param>
        /// <param name="wavFilePath">The WAV file to write to,
        /// will be closed when this WaveProvider is disposed</param>
        public SavingWaveProvider(IWaveProvider sourceWaveProvider,
            string wavFilePath)
        {
            this.sourceWaveProvider = sourceWaveProvider;

            // The file header takes the source format as it is at construction, and later bytes
            // are written raw in that format.
            writer = new WaveFileWriter(wavFilePath, sourceWaveProvider.WaveFormat);
        }

        /// <summary>
        /// Read simply returns what the source returns, but it writes
        /// to the destination stream as a side effect
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            int bytesRead = sourceWaveProvider.Read(buffer, offset, count);

            if (count > 0)
            {
                if (!isWriterDisposed)
                {
                    // Writes bytesRead, not count, so a short read from the source adds only the
                    // bytes actually filled in.
                    writer.Write(buffer, offset, bytesRead);
                }
            }
            // A zero-byte request is treated as the end and closes the file; later Read calls
            // still pass data through but no longer write it.
            if (count == 0)
            {
                Dispose();
            }
            return bytesRead;
        }

        /// <summary>
        /// Closes the destination stream
        /// </summary>
        public void Dispose()
        {
            if (!isWriterDisposed)
            {
                isWriterDisposed = true;
                writer.Dispose();
            }
        }
    }
}
