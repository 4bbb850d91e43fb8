/*
 * Applies A, B, C or D frequency weighting to sampled signals by running them through IIR filters
 * built from AcousticWeightingFilterCoefficients for the chosen weighting and sampling rate.
 * Filter state is kept from one block to the next, so a long signal can be weighted in pieces.
 * Every public overload routes its channels through ChannelFilter, which hands out one filter per
 * channel in call order: a vector or array is one channel, and matrix columns are channels taken
 * left to right. State is static and kept per weighting type, so all overloads of one weighting
 * share the same channel rotation, and the DisposeIIR methods end that weighting's stream.
 */
using MathNet.Numerics.LinearAlgebra;
using System.Collections.Generic;

namespace SignalProcessing.Library
{
    internal static class AcousticWeigthing
    {      
        /// <summary>
        /// The filter of the channel being weighted. Each weighting keeps one filter per channel
        /// (ChannelFilter), so only one stream per weighting can be in progress at a time.
        /// </summary>
        internal static IIRFilter iirAWeightingFilter = null;
        internal static IIRFilter iirBWeightingFilter = null;
        internal static IIRFilter iirCWeightingFilter = null;
        internal static IIRFilter iirDWeightingFilter = null;

        /// <summary>
        /// Filters for each weighting, indexed by the order in which channels were first weighted
        /// in the current stream; the list count is the channel count that later blocks cycle
        /// through.
        /// </summary>
        private static readonly Dictionary<AcousticWeightingTypes, List<IIRFilter>> channelFilters = new Dictionary<AcousticWeightingTypes, List<IIRFilter>>();
        /// <summary>
        /// Holds -1 while a first block is still adding channels, otherwise the index of the
        /// channel served last; there is no entry before the weighting is first used.
        /// </summary>
        private static readonly Dictionary<AcousticWeightingTypes, int> nextChannel = new Dictionary<AcousticWeightingTypes, int>();

        /// <summary>
        /// One filter state per (weighting, channel). Callers weight their channels one at a time,
        /// in the same order in every block: each call of the first block (firstblock true) makes
        /// the next channel's filter, and later calls take the channels' filters in turn. A first
        /// block after later blocks starts a new stream.
        /// </summary>
        private static IIRFilter ChannelFilter(AcousticWeightingTypes type, bool firstblock, int fs)
        {
            if (firstblock)
            {
                // A first-block call ends the old stream unless the previous call was also a
                // first-block call of this stream (counter still -1); on first use there is no
                // entry, and DisposeChannelFilters only creates the empty list.
                if (!nextChannel.ContainsKey(type) || nextChannel[type] >= 0) DisposeChannelFilters(type);
                nextChannel[type] = -1;
                // The sampling rate is read only here, so the fs passed with later blocks has no
                // effect and the filters keep the rate of the first block.
                channelFilters[type].Add(IIRFilter.CreateFilter(AcousticWeightingFilterCoefficients.GetFilterStructure(type, fs)));
                return channelFilters[type][channelFilters[type].Count - 1];
            }
            // Example with two channels: the first block leaves the counter at -1 with filters F0
            // and F1; the next block gets (-1+1)%2 = 0 for F0, then (0+1)%2 = 1 for F1, and the
            // block after wraps with (1+1)%2 = 0 back to F0. Each block must therefore weight the
            // same number of channels in the same order, or channels pick up each other's state.
            nextChannel[type] = (nextChannel[type] + 1) % channelFilters[type].Count;
            return channelFilters[type][nextChannel[type]];
        }

        private static void DisposeChannelFilters(AcousticWeightingTypes type)
        {
            // Disposes the old stream's filters before replacing the list, so after this call the
            // dictionary always holds a list for this type.
            if (channelFilters.ContainsKey(type)) foreach (IIRFilter filter in channelFilters[type]) filter.Dispose();
            channelFilters[type] = new List<IIRFilter>();
        }

        public static Vector<double> AWeighting(Vector<double> time, bool firstblock, int fs)
        {
            // Every call takes one channel slot, even for an empty vector, because ChannelFilter
            // advances the rotation before any filtering happens.
            int dataSize = time.Count;
            double[] timeVector = new double[dataSize];

            // Passing firstblock as false before any first block has run, or after the Dispose
            // method for this weighting, throws.
            iirAWeightingFilter = ChannelFilter(AcousticWeightingTypes.A, firstblock, fs);
            // Filter gets a plain array copy of the input; the weighted samples come back in
            // timeVector, which becomes the result.
            iirAWeightingFilter.Filter(time.ToArray(), timeVector, dataSize);

            return Vector<double>.Build.Dense(timeVector);
        }

        public static double[] AWeighting(double[] time, bool firstblock, int fs)
        {
            int dataSize = time.Length;
            double[] timeVector = new double[dataSize];

            // Shares the A-weighting rotation with the Vector and Matrix overloads, so mixing
            // overloads inside one stream still counts one channel per call.
            iirAWeightingFilter = ChannelFilter(AcousticWeightingTypes.A, firstblock, fs);
            iirAWeightingFilter.Filter(time, timeVector, dataSize);

            return timeVector;
        }

        public static Matrix<double> AWeighting(Matrix<double> time, bool firstblock, int fs)
        {
            // Rows are samples and columns are channels; the result has the same shape as the
            // input.
            Matrix<double> Amatrix = Matrix<double>.Build.Dense(time.RowCount, time.ColumnCount);

            // Each column is a channel with a filter state of its own.
            for (int col = 0; col < time.ColumnCount; col++)
            {

                int dataSize = time.RowCount;
                double[] timeVector = new double[dataSize];

                // With firstblock true every column creates its own filter, so a first block of n
                // columns fixes the stream at n channels.
                iirAWeightingFilter = ChannelFilter(AcousticWeightingTypes.A, firstblock, fs);
                iirAWeightingFilter.Filter(time.Column(col).ToArray(), timeVector, dataSize);

                Amatrix.SetColumn(col, timeVector);
            }
            return Amatrix;
        }

        public static double[,] AWeighting(double[,] time, bool firstblock, int fs)
        {
            // DenseOfArray maps time[i, j] to row i and column j, so the second index selects the
            // channel, and ToArray converts back to the same layout.
            Matrix<double> Amatrix = AWeighting(Matrix<double>.Build.DenseOfArray(time), firstblock, fs);
            return Amatrix.ToArray();
        }

        public static Vector<double> BWeighting(Vector<double> time, bool firstblock, int fs)
        {
            int dataSize = time.Count;
            double[] timeVector = new double[dataSize];

            // Uses the same rotation scheme as A weighting, with a separate list and counter for
            // B, so A and B streams can run side by side.
            iirBWeightingFilter = ChannelFilter(AcousticWeightingTypes.B, firstblock, fs);
            iirBWeightingFilter.Filter(time.ToArray(), timeVector, dataSize);

            return Vector<double>.Build.Dense(timeVector);
        }

        public static Matrix<double> BWeighting(Matrix<double> time, bool firstblock, int fs)
        {
            Matrix<double> Amatrix = Matrix<double>.Build.Dense(time.RowCount, time.ColumnCount);

            for (int col = 0; col < time.ColumnCount; col++)
            {

                int dataSize = time.RowCount;
                double[] timeVector = new double[dataSize];

                // Each column advances the B rotation by one, so channel k of a block always
                // reuses the filter created for column k in the first block.
                iirBWeightingFilter = ChannelFilter(AcousticWeightingTypes.B, firstblock, fs);
                iirBWeightingFilter.Filter(time.Column(col).ToArray(), timeVector, dataSize);

                Amatrix.SetColumn(col, timeVector);
            }
            return Amatrix;
        }

        public static double[] BWeighting(double[] time, bool firstblock, int fs)
        {
            int dataSize = time.Length;
            double[] timeVector = new double[dataSize];

            iirBWeightingFilter = ChannelFilter(AcousticWeightingTypes.B, firstblock, fs);
            iirBWeightingFilter.Filter(time, timeVector, dataSize);

            return timeVector;
        }

        public static double[,] BWeighting(double[,] time, bool firstblock, int fs)
        {
            Matrix<double> Amatrix = BWeighting(Matrix<double>.Build.DenseOfArray(time), firstblock, fs);
            return Amatrix.ToArray();
        }



        public static Vector<double> CWeighting(Vector<double> time, bool firstblock, int fs)
        {
            int dataSize = time.Count;
            double[] timeVector = new double[dataSize];

            // C keeps its own channel list and counter; it neither affects nor is affected by
            // streams of the other weightings.
            iirCWeightingFilter = ChannelFilter(AcousticWeightingTypes.C, firstblock, fs);
            iirCWeightingFilter.Filter(time.ToArray(), timeVector, dataSize);

            return Vector<double>.Build.Dense(timeVector);
        }

        public static Matrix<double> CWeighting(Matrix<double> time, bool firstblock, int fs)
        {
            Matrix<double> Amatrix = Matrix<double>.Build.Dense(time.RowCount, time.ColumnCount);

            for (int col = 0; col < time.ColumnCount; col++)
            {

                int dataSize = time.RowCount;
                double[] timeVector = new double[dataSize];

                // As with the other matrix overloads, the column count must match the first
                // block's channel count for each column to keep its own state.
                iirCWeightingFilter = ChannelFilter(AcousticWeightingTypes.C, firstblock, fs);
                iirCWeightingFilter.Filter(time.Column(col).ToArray(), timeVector, dataSize);

                Amatrix.SetColumn(col, timeVector);
            }
            return Amatrix;
        }

        public static double[] CWeighting(double[] time, bool firstblock, int fs)
        {
            int dataSize = time.Length;
            double[] timeVector = new double[dataSize];

            iirCWeightingFilter = ChannelFilter(AcousticWeightingTypes.C, firstblock, fs);
            iirCWeightingFilter.Filter(time, timeVector, dataSize);

            return timeVector;
        }

        public static double[,] CWeighting(double[,] time, bool firstblock, int fs)
        {
            Matrix<double> Amatrix = CWeighting(Matrix<double>.Build.DenseOfArray(time), firstblock, fs);
            return Amatrix.ToArray();
        }

        public static Vector<double> DWeighting(Vector<double> time, bool firstblock, int fs)
        {
            int dataSize = time.Count;
            double[] timeVector = new double[dataSize];

            // D weighting follows the same per-channel rotation; one call here counts as one
            // channel.
            iirDWeightingFilter = ChannelFilter(AcousticWeightingTypes.D, firstblock, fs);
            iirDWeightingFilter.Filter(time.ToArray(), timeVector, dataSize);

            return Vector<double>.Build.Dense(timeVector);
        }

        public static Matrix<double> DWeighting(Matrix<double> time, bool firstblock, int fs)
        {
            Matrix<double> Amatrix = Matrix<double>.Build.Dense(time.RowCount, time.ColumnCount);

            for (int col = 0; col < time.ColumnCount; col++)
            {

                int dataSize = time.RowCount;
                double[] timeVector = new double[dataSize];

                // Columns are filtered left to right, which fixes the channel order the rotation
                // relies on in later blocks.
                iirDWeightingFilter = ChannelFilter(AcousticWeightingTypes.D, firstblock, fs);
                iirDWeightingFilter.Filter(time.Column(col).ToArray(), timeVector, dataSize);

                Amatrix.SetColumn(col, timeVector);
            }
            return Amatrix;
        }

        public static double[] DWeighting(double[] time, bool firstblock, int fs)
        {
            int dataSize = time.Length;
            double[] timeVector = new double[dataSize];

            iirDWeightingFilter = ChannelFilter(AcousticWeightingTypes.D, firstblock, fs);
            iirDWeightingFilter.Filter(time, timeVector, dataSize);

            return timeVector;
        }

        public static double[,] DWeighting(double[,] time, bool firstblock, int fs)
        {
            Matrix<double> Amatrix = DWeighting(Matrix<double>.Build.DenseOfArray(time), firstblock, fs);
            return Amatrix.ToArray();
        }

        /// <summary>
        /// Ends the A-weighting stream; afterwards the next A call must pass firstblock true to
        /// build fresh filters.
        /// </summary>
        public static void DisposeIIRAWeightingFilter()
        {
            if (iirAWeightingFilter != null)
            {
                iirAWeightingFilter.Dispose();
                iirAWeightingFilter = null;
            }
            // Leaves the counter unchanged; the next first-block call then builds its channels in
            // the new empty list.
            DisposeChannelFilters(AcousticWeightingTypes.A);
        }

        public static void DisposeIIRBWeightingFilter()
        {
            if (iirBWeightingFilter != null)
            {
                iirBWeightingFilter.Dispose();
                iirBWeightingFilter = null;
            }
            // Tears down only the B stream; the filters of A, C and D remain usable.
            DisposeChannelFilters(AcousticWeightingTypes.B);
        }

        public static void DisposeIIRCWeightingFilter()
        {
            if (iirCWeightingFilter != null)
            {
                iirCWeightingFilter.Dispose();
                iirCWeightingFilter = null;
            }
            // After this, C filters are rebuilt from the coefficients for whatever fs the next
            // first block passes.
            DisposeChannelFilters(AcousticWeightingTypes.C);
        }

        public static void DisposeIIRDWeightingFilter()
        {
            if (iirDWeightingFilter != null)
            {
                iirDWeightingFilter.Dispose();
                iirDWeightingFilter = null;
            }
            // Same teardown for D; the other weightings' filters are untouched.
            DisposeChannelFilters(AcousticWeightingTypes.D);
        }
    }
}
