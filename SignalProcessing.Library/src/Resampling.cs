/*
 * Resamples time data from one sampling rate to another through a polyphase filter, converting
 * doubles to float with IppWrapper.Convert for the filter and back afterwards. CreateFilter must
 * run first, because it stores both rates and builds the shared filter that every overload reads.
 * Whole-signal overloads always take the filter's first-block path and drop the leading settling
 * samples. Block overloads continue a stream and trim only the filter's first block. Matrix
 * overloads resample each column separately, and the streaming matrix overload swaps in one filter
 * per column. All state is static, so every caller shares it.
 */
using System;
using System.Linq;
using Ipp.Wrapper;
using MathNet.Numerics.LinearAlgebra;

namespace SignalProcessing.Library
{
    internal static class Resampling
    {
        /// <summary>
        /// Every Vector and array overload reads this filter; CreateFilter replaces it, and the
        /// streaming matrix overload swaps it temporarily.
        /// </summary>
        static PolyphaseResamplingFilter polyphaseResamplingFilter;

        /// <summary>
        /// One filter per column for streaming matrix calls; CreateFilter sets this to null, so the
        /// next such call builds new filters at the new rates.
        /// </summary>
        static PolyphaseResamplingFilter[] columnFilters;

        /// <summary>
        /// Input and output rates kept by CreateFilter; their ratio sizes the output buffers and
        /// the settling trim.
        /// </summary>
        static int _fsi;
        static int _fso;
        /// <summary>
        /// Set to the input sample count before each filter call and passed by ref, so Consumed
        /// reports whatever the filter leaves in it.
        /// </summary>
        static int iterations;
        /// <summary>
        /// Output count written back by the filter; only this many samples of the output buffer are
        /// returned.
        /// </summary>
        static int produced;
        /// <summary>
        /// Number of leading output samples dropped after a first-block call; it is recomputed on
        /// each such call.
        /// </summary>
        static int settling;

        public static int Consumed => iterations;

        public static int Produced => produced;

        public static int Settling => settling;

        /// <summary>
        /// Rejects equal rates and any fsi/fso ratio of 2 or more, so every upsampling ratio
        /// passes. For example, 48000 to 32000 (1.5) is accepted, while 96000 to 44100 (about 2.18)
        /// throws.
        /// </summary>
        public static void CreateFilter(int fsi, int fso)
        {
            if (fso == fsi) throw new ArgumentException("The output sampling rate cannot be the same as the input sampling rate");

            if ((((double)fsi / (double)fso) < 2))
            {
                _fsi = fsi;
                _fso = fso;

                polyphaseResamplingFilter = PolyphaseResamplingFilter.CreatePolyphaseResamplingFilter(_fsi, _fso);
                // Dropping the column filters forces the streaming matrix overload to rebuild them
                // at the new rates.
                columnFilters = null;
            }
            else
            {
                throw new ArgumentException("The polyphase resampling filter is optimized for resampling ratio less than 2");
            }
        }

        /// <summary>
        /// Resamples a whole signal as one first block and returns it without the settling samples.
        /// </summary>
        public static Vector<double> Calculate(Vector<double> time)
        {
            int len = time.Count;
            double ratio = (double)_fsi / (double)_fso;

            // Leaves room for the input plus half the filter length at the output rate, plus 2
            // spare. For example, 1000 samples, filter length 64 and ratio 1.5 give
            // (1000+32)/1.5+2 = 690.
            int outlen = (int)((len + (polyphaseResamplingFilter.FilterLength / 2)) / ratio + 2);

            float[] input = new float[len];

            IppWrapper.Convert(time.ToArray(), input, len);

            iterations = len;
            produced = 0;

            float[] outdata = new float[outlen];

            polyphaseResamplingFilter.ResampleFirstBlock(input, outdata, ref iterations, ref produced);

            double[] output = new double[outlen];

            IppWrapper.Convert(outdata, output, outlen);

            // Settling spans one and a half filter lengths of input, mapped to the output rate.
            // With filter length 64 and 48000 to 32000, this is 96 × (2/3) = 64 samples.
            settling = (int)Math.Ceiling((polyphaseResamplingFilter.FilterLength + polyphaseResamplingFilter.FilterLength / 2.0) * ((double)_fso / (double)_fsi));

            // Keeps samples from settling up to produced. If produced is below settling, the count
            // is negative and ArraySegment throws.
            var result = new ArraySegment<double>(output, settling, produced - settling).ToArray();

            return Vector<double>.Build.Dense(result);
        }

        /// <summary>
        /// Resamples each column with the shared filter. The first column's output length sets the
        /// row count for every column, and with zero columns the result is null.
        /// </summary>
        public static Matrix<double> Calculate(Matrix<double> time)
        {
            Matrix<double> results = null;

            for (int i = 0; i < time.ColumnCount; i++)
            {
                // Copies column i out as a vector, row by row.
                Vector<double> temp = Vector<double>.Build.Dense(Enumerable.Range(0, time.RowCount).Select(x => time[x, i]).ToArray());

                Vector<double> r = Calculate(temp);

                if (i == 0) results = Matrix<double>.Build.Dense(r.Count, time.ColumnCount);

                for (int j = 0; j < r.Count; j++)
                {
                    results[j, i] = r[j];
                }
            }

            return results;
        }

        /// <summary>
        /// Resamples the block time[offset, offset+blocksize) of a stream, keeping filter state
        /// between calls. The first block after CreateFilter loses its settling samples, and later
        /// blocks are returned whole.
        /// </summary>
        public static Vector<double> Calculate(Vector<double> time, int blocksize, int offset)
        {
            // Only blocksize is checked here; if offset plus blocksize runs past the end,
            // ArraySegment throws.
            if (blocksize > time.Count) throw new ArgumentException("The time data block size cannot be more than the time signal length");

            float ratio = (float)_fsi / (float)_fso;

            float[] input = new float[blocksize];

            IppWrapper.Convert(new ArraySegment<double>(time.ToArray(), offset, blocksize).ToArray(), input, blocksize);

            iterations = blocksize;
            produced = 0;

            // FirstBlock is read from the filter object, so the branch taken depends on earlier
            // calls made on that same filter.
            if (polyphaseResamplingFilter.FirstBlock)
            {
                int outlen = (int)((blocksize + (polyphaseResamplingFilter.FilterLength / 2)) / ratio + 2f);

                float[] outdata = new float[outlen];

                polyphaseResamplingFilter.ResampleFirstBlock(input, outdata, ref iterations, ref produced);

                double[] output = new double[outlen];

                IppWrapper.Convert(outdata, output, outlen);

                settling = (int)Math.Ceiling((polyphaseResamplingFilter.FilterLength + polyphaseResamplingFilter.FilterLength / 2.0) * ((double)_fso / (double)_fsi));

                var result = new ArraySegment<double>(output, settling, produced - settling).ToArray();

                return Vector<double>.Build.Dense(result);
            }
            else
            {
                // Later blocks need only blocksize/ratio plus 2 spare samples; for example, 960
                // samples at ratio 1.5 give 642.
                int outlen = (int)((float)blocksize / ratio + 2f);

                float[] outdata = new float[outlen];

                polyphaseResamplingFilter.Resample(input, outdata, ref iterations, ref produced);

                double[] output = new double[outlen];

                IppWrapper.Convert(outdata, output, outlen);

                // No trim is done here, since the settling samples were already dropped from the
                // first block.
                return Vector<double>.Build.Dense(new ArraySegment<double>(output, 0, produced).ToArray());
            }
        }

        /// <summary>
        /// Every column goes through its own filter, kept across calls until CreateFilter is called
        /// again, so each column streams with its own state.
        /// </summary>
        public static Matrix<double> Calculate(Matrix<double> time, int blocksize, int offset)
        {
            Matrix<double> results = null;

            // Filters are rebuilt when none exist or when the column count changes, which restarts
            // every column's stream.
            if (columnFilters == null || columnFilters.Length != time.ColumnCount)
            {
                columnFilters = new PolyphaseResamplingFilter[time.ColumnCount];
                for (int k = 0; k < columnFilters.Length; k++) columnFilters[k] = PolyphaseResamplingFilter.CreatePolyphaseResamplingFilter(_fsi, _fso);
            }

            // The shared filter is saved and then restored in finally, so later Vector and array
            // calls still use it even if a column throws.
            PolyphaseResamplingFilter shared = polyphaseResamplingFilter;

            try
            {
                for (int i = 0; i < time.ColumnCount; i++)
                {
                    Vector<double> temp = Vector<double>.Build.Dense(Enumerable.Range(0, time.RowCount).Select(x => time[x, i]).ToArray());

                    // Pointing the shared field at this column's filter lets the Vector overload
                    // run unchanged on per-column state.
                    polyphaseResamplingFilter = columnFilters[i];

                    Vector<double> r = Calculate(temp, blocksize, offset);

                    if (i == 0) results = Matrix<double>.Build.Dense(r.Count, time.ColumnCount);

                    for (int j = 0; j < r.Count; j++)
                    {
                        results[j, i] = r[j];
                    }
                }
            }
            finally
            {
                polyphaseResamplingFilter = shared;
            }

            return results;
        }

        // Array Methods

        public static double[] Calculate(double[] time)
        {
            int len = time.Length;
            double ratio = (double)_fsi / (double)_fso;

            int outlen = (int)((len + (polyphaseResamplingFilter.FilterLength / 2)) / ratio + 2);

            float[] input = new float[len];

            IppWrapper.Convert(time, input, len);

            iterations = len;
            produced = 0;

            float[] outdata = new float[outlen];

            polyphaseResamplingFilter.ResampleFirstBlock(input, outdata, ref iterations, ref produced);

            double[] output = new double[outlen];

            IppWrapper.Convert(outdata, output, outlen);

            settling = (int)Math.Ceiling((polyphaseResamplingFilter.FilterLength + polyphaseResamplingFilter.FilterLength / 2.0) * ((double)_fso / (double)_fsi));

            var result = new ArraySegment<double>(output, settling, produced - settling).ToArray();

            return result;
        }

        /// <summary>
        /// Goes through the Matrix overload, so columns are resampled one after another with the
        /// shared filter.
        /// </summary>
        public static double[,] Calculate(double[,] time)
        {
            Matrix<double> tempMatrix = Matrix<double>.Build.DenseOfArray(time);

            Matrix<double> results = Calculate(tempMatrix);

            return results.ToArray();
        }

        /// <summary>
        /// Array version of the streaming Vector overload, with the same first-block trim and
        /// later-block buffer sizing.
        /// </summary>
        public static double[] Calculate(double[] time, int blocksize, int offset)
        {
            if (blocksize > time.Length) throw new ArgumentException("The time data block size cannot be more than the time signal length");

            float ratio = (float)_fsi / (float)_fso;

            float[] input = new float[blocksize];

            IppWrapper.Convert(new ArraySegment<double>(time, offset, blocksize).ToArray(), input, blocksize);

            iterations = blocksize;
            produced = 0;

            if (polyphaseResamplingFilter.FirstBlock)
            {
                int outlen = (int)((blocksize + (polyphaseResamplingFilter.FilterLength / 2)) / ratio + 2f);

                float[] outdata = new float[outlen];

                polyphaseResamplingFilter.ResampleFirstBlock(input, outdata, ref iterations, ref produced);

                double[] output = new double[outlen];

                IppWrapper.Convert(outdata, output, outlen);

                settling = (int)Math.Ceiling((polyphaseResamplingFilter.FilterLength + polyphaseResamplingFilter.FilterLength / 2.0) * ((double)_fso / (double)_fsi));

                var result = new ArraySegment<double>(output, settling, produced - settling).ToArray();

                return result;
            }
            else
            {
                int outlen = (int)((float)blocksize / ratio + 2f);

                float[] outdata = new float[outlen];

                polyphaseResamplingFilter.Resample(input, outdata, ref iterations, ref produced);

                double[] output = new double[outlen];

                IppWrapper.Convert(outdata, output, outlen);

                return new ArraySegment<double>(output, 0, produced).ToArray();
            }
        }

        /// <summary>
        /// Goes through the streaming Matrix overload, so it uses the per-column filters and may
        /// rebuild them.
        /// </summary>
        public static double[,] Calculate(double[,] time, int blocksize, int offset)
        {
            Matrix<double> tempMatrix = Matrix<double>.Build.DenseOfArray(time);

            Matrix<double> results = Calculate(tempMatrix, blocksize, offset);

            return results.ToArray();
        }
    }
}
