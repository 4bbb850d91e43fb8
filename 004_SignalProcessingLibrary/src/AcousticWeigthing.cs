using MathNet.Numerics.LinearAlgebra;

namespace SignalProcessing.Library
{
    internal static class AcousticWeigthing
    {      
        /// <summary>
        /// Each weighting keeps a single shared filter for the whole process, so only one stream
        /// per weighting can be in progress at a time.
        /// </summary>
        internal static IIRFilter iirAWeightingFilter = null;
        internal static IIRFilter iirBWeightingFilter = null;
        internal static IIRFilter iirCWeightingFilter = null;
        internal static IIRFilter iirDWeightingFilter = null;

        /// <summary>
        /// Applies A-weighting to one block of a stream. Pass firstblock as true for the first
        /// block to build the filter for rate fs, then false so that filter state carries into each
        /// following block.
        /// </summary>
        public static Vector<double> AWeighting(Vector<double> time, bool firstblock, int fs)
        {
            int dataSize = time.Count;
            // The output has the same length as the input, for example 1024 samples in gives 1024
            // out.
            double[] timeVector = new double[dataSize];

            // Passing firstblock as false before any first block has run, or after the Dispose
            // method for this weighting, leaves the field null and the Filter call throws.
            if (firstblock)
                iirAWeightingFilter = IIRFilter.CreateFilter(AcousticWeightingFilterCoefficients.GetFilterStructure(AcousticWeightingTypes.A, fs));
            iirAWeightingFilter.Filter(time.ToArray(), timeVector, dataSize);

            return Vector<double>.Build.Dense(timeVector);
        }

        /// <summary>
        /// Same as the Vector overload, but it filters the caller's array directly and returns a
        /// new array.
        /// </summary>
        public static double[] AWeighting(double[] time, bool firstblock, int fs)
        {
            int dataSize = time.Length;
            double[] timeVector = new double[dataSize];

            if (firstblock)
                iirAWeightingFilter = IIRFilter.CreateFilter(AcousticWeightingFilterCoefficients.GetFilterStructure(AcousticWeightingTypes.A, fs));
            iirAWeightingFilter.Filter(time, timeVector, dataSize);

            return timeVector;
        }

        /// <summary>
        /// Treats each column as a channel and filters its RowCount samples, for example a 4800 by
        /// 2 matrix gives two channels of 4800 samples each.
        /// </summary>
        public static Matrix<double> AWeighting(Matrix<double> time, bool firstblock, int fs)
        {
            Matrix<double> Amatrix = Matrix<double>.Build.Dense(time.RowCount, time.ColumnCount);
            if (firstblock)
                iirAWeightingFilter = IIRFilter.CreateFilter(AcousticWeightingFilterCoefficients.GetFilterStructure(AcousticWeightingTypes.A, fs));

            // All columns run through the same filter object in order, so whatever state it holds
            // after one column is where the next column starts.
            for (int col = 0; col < time.ColumnCount; col++)
            {

                // Each column gets its own output buffer because SetColumn copies it into the
                // result.
                int dataSize = time.RowCount;
                double[] timeVector = new double[dataSize];

                iirAWeightingFilter.Filter(time.Column(col).ToArray(), timeVector, dataSize);

                Amatrix.SetColumn(col, timeVector);
            }
            return Amatrix;
        }

        /// <summary>
        /// Goes through the Matrix overload, so the rows and columns and the shared-filter
        /// behaviour are the same as there.
        /// </summary>
        public static double[,] AWeighting(double[,] time, bool firstblock, int fs)
        {
            Matrix<double> Amatrix = AWeighting(Matrix<double>.Build.DenseOfArray(time), firstblock, fs);
            return Amatrix.ToArray();
        }

        /// <summary>
        /// B-weighting counterpart of AWeighting, with its own shared filter and the same
        /// firstblock rule.
        /// </summary>
        public static Vector<double> BWeighting(Vector<double> time, bool firstblock, int fs)
        {
            int dataSize = time.Count;
            double[] timeVector = new double[dataSize];

            if (firstblock)
                iirBWeightingFilter = IIRFilter.CreateFilter(AcousticWeightingFilterCoefficients.GetFilterStructure(AcousticWeightingTypes.B, fs));
            iirBWeightingFilter.Filter(time.ToArray(), timeVector, dataSize);

            return Vector<double>.Build.Dense(timeVector);
        }

        public static Matrix<double> BWeighting(Matrix<double> time, bool firstblock, int fs)
        {
            Matrix<double> Amatrix = Matrix<double>.Build.Dense(time.RowCount, time.ColumnCount);
            if (firstblock)
                iirBWeightingFilter = IIRFilter.CreateFilter(AcousticWeightingFilterCoefficients.GetFilterStructure(AcousticWeightingTypes.B, fs));

            for (int col = 0; col < time.ColumnCount; col++)
            {

                int dataSize = time.RowCount;
                double[] timeVector = new double[dataSize];

                iirBWeightingFilter.Filter(time.Column(col).ToArray(), timeVector, dataSize);

                Amatrix.SetColumn(col, timeVector);
            }
            return Amatrix;
        }

        public static double[] BWeighting(double[] time, bool firstblock, int fs)
        {
            int dataSize = time.Length;
            double[] timeVector = new double[dataSize];

            if (firstblock)
                iirBWeightingFilter = IIRFilter.CreateFilter(AcousticWeightingFilterCoefficients.GetFilterStructure(AcousticWeightingTypes.B, fs));
            iirBWeightingFilter.Filter(time, timeVector, dataSize);

            return timeVector;
        }

        public static double[,] BWeighting(double[,] time, bool firstblock, int fs)
        {
            Matrix<double> Amatrix = BWeighting(Matrix<double>.Build.DenseOfArray(time), firstblock, fs);
            return Amatrix.ToArray();
        }



        /// <summary>
        /// C-weighting counterpart of AWeighting, with its own shared filter and the same
        /// firstblock rule.
        /// </summary>
        public static Vector<double> CWeighting(Vector<double> time, bool firstblock, int fs)
        {
            int dataSize = time.Count;
            double[] timeVector = new double[dataSize];

            if (firstblock)
                iirCWeightingFilter = IIRFilter.CreateFilter(AcousticWeightingFilterCoefficients.GetFilterStructure(AcousticWeightingTypes.C, fs));
            iirCWeightingFilter.Filter(time.ToArray(), timeVector, dataSize);

            return Vector<double>.Build.Dense(timeVector);
        }

        public static Matrix<double> CWeighting(Matrix<double> time, bool firstblock, int fs)
        {
            Matrix<double> Amatrix = Matrix<double>.Build.Dense(time.RowCount, time.ColumnCount);
            if (firstblock)
                iirCWeightingFilter = IIRFilter.CreateFilter(AcousticWeightingFilterCoefficients.GetFilterStructure(AcousticWeightingTypes.C, fs));

            for (int col = 0; col < time.ColumnCount; col++)
            {

                int dataSize = time.RowCount;
                double[] timeVector = new double[dataSize];

                iirCWeightingFilter.Filter(time.Column(col).ToArray(), timeVector, dataSize);

                Amatrix.SetColumn(col, timeVector);
            }
            return Amatrix;
        }

        public static double[] CWeighting(double[] time, bool firstblock, int fs)
        {
            int dataSize = time.Length;
            double[] timeVector = new double[dataSize];

            if (firstblock)
                iirCWeightingFilter = IIRFilter.CreateFilter(AcousticWeightingFilterCoefficients.GetFilterStructure(AcousticWeightingTypes.C, fs));
            iirCWeightingFilter.Filter(time, timeVector, dataSize);

            return timeVector;
        }

        public static double[,] CWeighting(double[,] time, bool firstblock, int fs)
        {
            Matrix<double> Amatrix = CWeighting(Matrix<double>.Build.DenseOfArray(time), firstblock, fs);
            return Amatrix.ToArray();
        }

        /// <summary>
        /// D-weighting counterpart of AWeighting, with its own shared filter and the same
        /// firstblock rule.
        /// </summary>
        public static Vector<double> DWeighting(Vector<double> time, bool firstblock, int fs)
        {
            int dataSize = time.Count;
            double[] timeVector = new double[dataSize];

            if (firstblock)
                iirDWeightingFilter = IIRFilter.CreateFilter(AcousticWeightingFilterCoefficients.GetFilterStructure(AcousticWeightingTypes.D, fs));
            iirDWeightingFilter.Filter(time.ToArray(), timeVector, dataSize);

            return Vector<double>.Build.Dense(timeVector);
        }

        public static Matrix<double> DWeighting(Matrix<double> time, bool firstblock, int fs)
        {
            Matrix<double> Amatrix = Matrix<double>.Build.Dense(time.RowCount, time.ColumnCount);
            if (firstblock)
                iirDWeightingFilter = IIRFilter.CreateFilter(AcousticWeightingFilterCoefficients.GetFilterStructure(AcousticWeightingTypes.D, fs));

            for (int col = 0; col < time.ColumnCount; col++)
            {

                int dataSize = time.RowCount;
                double[] timeVector = new double[dataSize];

                iirDWeightingFilter.Filter(time.Column(col).ToArray(), timeVector, dataSize);

                Amatrix.SetColumn(col, timeVector);
            }
            return Amatrix;
        }

        public static double[] DWeighting(double[] time, bool firstblock, int fs)
        {
            int dataSize = time.Length;
            double[] timeVector = new double[dataSize];

            if (firstblock)
                iirDWeightingFilter = IIRFilter.CreateFilter(AcousticWeightingFilterCoefficients.GetFilterStructure(AcousticWeightingTypes.D, fs));
            iirDWeightingFilter.Filter(time, timeVector, dataSize);

            return timeVector;
        }

        public static double[,] DWeighting(double[,] time, bool firstblock, int fs)
        {
            Matrix<double> Amatrix = DWeighting(Matrix<double>.Build.DenseOfArray(time), firstblock, fs);
            return Amatrix.ToArray();
        }

        /// <summary>
        /// Releases the A filter and clears the field, so a second call does nothing. Any later A
        /// call must start again with firstblock set to true.
        /// </summary>
        public static void DisposeIIRAWeightingFilter()
        {
            if (iirAWeightingFilter != null)
            {
                iirAWeightingFilter.Dispose();
                iirAWeightingFilter = null;
            }
        }

        /// <summary>
        /// Releases the B filter. After this, the next B call needs firstblock set to true.
        /// </summary>
        public static void DisposeIIRBWeightingFilter()
        {
            if (iirBWeightingFilter != null)
            {
                iirBWeightingFilter.Dispose();
                iirBWeightingFilter = null;
            }
        }

        /// <summary>
        /// Releases the C filter. After this, the next C call needs firstblock set to true.
        /// </summary>
        public static void DisposeIIRCWeightingFilter()
        {
            if (iirCWeightingFilter != null)
            {
                iirCWeightingFilter.Dispose();
                iirCWeightingFilter = null;
            }
        }

        /// <summary>
        /// Releases the D filter. After this, the next D call needs firstblock set to true.
        /// </summary>
        public static void DisposeIIRDWeightingFilter()
        {
            if (iirDWeightingFilter != null)
            {
                iirDWeightingFilter.Dispose();
                iirDWeightingFilter = null;
            }
        }
    }
}
