/*
 * Wraps the IIR and FIR filters from the wrapped library as one-call operations on MathNet vectors
 * and matrices and on plain 1D and 2D double arrays. Matrices are filtered column by column, with
 * rows as samples. Each IIR call builds new filters and keeps no state between calls. Each FIR
 * call builds its filter into a static field of its kind, runs it over the whole input and then
 * drops the first filterorder / 2 output samples. The overloads that take a firstblock flag keep
 * that field alive between calls, so a signal can be fed in blocks, provided the first block is
 * passed with firstblock true.
 */
using System;
using System.Linq;
using Ipp.Wrapper;
using MathNet.Numerics.LinearAlgebra;

namespace SignalProcessing.Library {

	/// <summary>
	/// The static fields below are the only state in the class, and every caller in the process
	/// shares them.
	/// </summary>
	internal static class Filtering {
		/// <summary>
		/// Holds the most recently created FIR filter of each kind. The firstblock overloads read
		/// these fields again on later blocks, and the Dispose methods at the end release them and
		/// reset them to null.
		/// </summary>
		internal static FIRFilter firLowPassFilter;
		internal static FIRFilter firHighPassFilter;
		internal static FIRFilter firBandPassFilter;
		internal static FIRFilter firBandStopFilter;

		/// <summary>
		/// Set only by the FIRCustomFilter overloads. Its kernel is designed from a sampled complex
		/// frequency response.
		/// </summary>
		internal static FIRFilter firCustomFilter;

		/// <summary>
		/// Butterworth low-pass on a vector. The ripple argument is fixed at 0 because only the
		/// Chebyshev design uses it. The output has the same length as the input and is not
		/// trimmed, unlike the FIR paths.
		/// </summary>
		public static Vector<double> IIRLowPassFilterButterworth(Vector<double> time, double relcutofffreq, int filterorder) {
			Int32 samples = time.Count;
			double[] timeFiltered = new double[samples];
			IIRFilter iirFilter = IIRFilter.CreateLowPassFilter(relcutofffreq, 0, filterorder, IIRFilterType.Butterworth);
			// The whole signal is filtered in one call, and samples tells the filter how many
			// values to take from the copied input array.
			iirFilter.Filter(time.ToArray(), timeFiltered, samples);
			return Vector<double>.Build.Dense(timeFiltered);
		}

		/// <summary>
		/// A new filter object is built for every column, and each column is filtered over
		/// its full length.
		/// </summary>
		public static Matrix<double> IIRLowPassFilterButterworth(Matrix<double> time, double relcutofffreq, int filterorder) {
			Matrix<double> timeFiltered = Matrix<double>.Build.Dense(time.RowCount, time.ColumnCount);
			for (Int32 i = 0; i < time.ColumnCount; i++) {
				// The filter is created inside the loop, so each column starts from a new object
				// and no history from the previous column reaches the next one.
				IIRFilter iirFilter = IIRFilter.CreateLowPassFilter(relcutofffreq, 0, filterorder, IIRFilterType.Butterworth);
				Int32 samples = time.RowCount;
				double[] timeFilteredPerColumn = new double[samples];
				// Column(i).ToArray() copies the column, so the input matrix is only read.
				// SetColumn then writes the full-length result into the same column index of the
				// output.
				iirFilter.Filter(time.Column(i).ToArray(), timeFilteredPerColumn, samples);
				timeFiltered.SetColumn(i, timeFilteredPerColumn);
			}
			return timeFiltered;
		}

		/// <summary>
		/// Same path as the low-pass vector overload, using the high-pass constructor with the same
		/// zero ripple.
		/// </summary>
		public static Vector<double> IIRHighPassFilterButterworth(Vector<double> time, double relcutofffreq, int filterorder) {
			Int32 samples = time.Count;
			double[] timeFiltered = new double[samples];
			IIRFilter iirFilter = IIRFilter.CreateHighPassFilter(relcutofffreq, 0, filterorder, IIRFilterType.Butterworth);
			iirFilter.Filter(time.ToArray(), timeFiltered, samples);
			return Vector<double>.Build.Dense(timeFiltered);
		}

		/// <summary>
		/// Per-column high-pass that creates a new filter for each column, as in the low-pass
		/// matrix overload.
		/// </summary>
		public static Matrix<double> IIRHighPassFilterButterworth(Matrix<double> time, double relcutofffreq, int filterorder) {
			Matrix<double> timeFiltered = Matrix<double>.Build.Dense(time.RowCount, time.ColumnCount);
			for (Int32 i = 0; i < time.ColumnCount; i++) {
				IIRFilter iirFilter = IIRFilter.CreateHighPassFilter(relcutofffreq, 0, filterorder, IIRFilterType.Butterworth);
				Int32 samples = time.RowCount;
				double[] timeFilteredPerColumn = new double[samples];
				iirFilter.Filter(time.Column(i).ToArray(), timeFilteredPerColumn, samples);
				timeFiltered.SetColumn(i, timeFilteredPerColumn);
			}
			return timeFiltered;
		}

		/// <summary>
		/// Band-pass made from two filters run in series. The low-pass is set at the upper edge and
		/// the high-pass at the lower edge. For example, rellowcutofffreq 0.1 and relhighcutofffreq
		/// 0.3 keep the band between the two. Because both stages have order filterorder, the
		/// overall response has twice that order.
		/// </summary>
		public static Vector<double> IIRBandPassFilterButterworth(Vector<double> time, double rellowcutofffreq, double relhighcutofffreq, int filterorder) {
			Int32 samples = time.Count;
			double[] tempFiltered = new double[samples];
			double[] timeFiltered = new double[samples];
			IIRFilter iirFilterLow = IIRFilter.CreateLowPassFilter(relhighcutofffreq, 0, filterorder, IIRFilterType.Butterworth);
			IIRFilter iirFilterHigh = IIRFilter.CreateHighPassFilter(rellowcutofffreq, 0, filterorder, IIRFilterType.Butterworth);
			// tempFiltered carries the low-pass output into the high-pass stage. Both stages
			// handle all samples, so the output length equals the input length.
			iirFilterLow.Filter(time.ToArray(), tempFiltered, samples);
			iirFilterHigh.Filter(tempFiltered, timeFiltered, samples);
			return Vector<double>.Build.Dense(timeFiltered);
		}

		public static Matrix<double> IIRBandPassFilterButterworth(Matrix<double> time, double rellowcutofffreq, double relhighcutofffreq, int filterorder) {
			Matrix<double> timeFiltered = Matrix<double>.Build.Dense(time.RowCount, time.ColumnCount);
			for (Int32 i = 0; i < time.ColumnCount; i++) {
				// Both stages are rebuilt for each column so that neither carries state from one
				// column into the next.
				IIRFilter iirFilterLow = IIRFilter.CreateLowPassFilter(relhighcutofffreq, 0, filterorder, IIRFilterType.Butterworth);
				IIRFilter iirFilterHigh = IIRFilter.CreateHighPassFilter(rellowcutofffreq, 0, filterorder, IIRFilterType.Butterworth);
				Int32 samples = time.RowCount;
				double[] tempFiltered = new double[samples];
				double[] timeFilteredPerColumn = new double[samples];
				iirFilterLow.Filter(time.Column(i).ToArray(), tempFiltered, samples);
				iirFilterHigh.Filter(tempFiltered, timeFilteredPerColumn, samples);
				timeFiltered.SetColumn(i, timeFilteredPerColumn);
			}
			return timeFiltered;
		}
		/// <summary>
		/// Plain-array form of the Butterworth low-pass. time.ToArray() is the LINQ copy, so the
		/// array given to Filter is separate from the caller's.
		/// </summary>
		public static double[] IIRLowPassFilterButterworth(double[] time, double relcutofffreq, int filterorder) {
			Int32 samples = time.Length;
			double[] timeFiltered = new double[samples];
			IIRFilter iirFilter = IIRFilter.CreateLowPassFilter(relcutofffreq, 0, filterorder, IIRFilterType.Butterworth);
            iirFilter.Filter(time.ToArray(), timeFiltered, samples);
			return timeFiltered;
		}

		/// <summary>
		/// Converts the 2D array to a dense matrix, filters each column through the matrix
		/// overload, and converts the result back to a new 2D array. Axis 0 (rows) is treated as
		/// time and axis 1 as channels.
		/// </summary>
		public static double[,] IIRLowPassFilterButterworth(double[,] time, double relcutofffreq, int filterorder) {
			double[,] timeFiltered = IIRLowPassFilterButterworth(Matrix<double>.Build.DenseOfArray(time), relcutofffreq, filterorder).ToArray();         
			return timeFiltered;
		}

		/// <summary>
		/// High-pass on an array, using the same steps as the array low-pass.
		/// </summary>
		public static double[] IIRHighPassFilterButterworth(double[] time, double relcutofffreq, int filterorder) {
			Int32 samples = time.Length;
			double[] timeFiltered = new double[samples];
			IIRFilter iirFilter = IIRFilter.CreateHighPassFilter(relcutofffreq, 0, filterorder, IIRFilterType.Butterworth);
			iirFilter.Filter(time.ToArray(), timeFiltered, samples);
			return timeFiltered;
		}

		/// <summary>
		/// 2D array round trip through the per-column high-pass matrix overload.
		/// </summary>
		public static double[,] IIRHighPassFilterButterworth(double[,] time, double relcutofffreq, int filterorder) {
			double[,] timeFiltered = IIRHighPassFilterButterworth(Matrix<double>.Build.DenseOfArray(time), relcutofffreq, filterorder).ToArray();  
			return timeFiltered;
		}

		/// <summary>
		/// Array form of the two-stage band-pass: the low-pass at the upper edge runs first, then
		/// the high-pass at the lower edge.
		/// </summary>
		public static double[] IIRBandPassFilterButterworth(double[] time, double rellowcutofffreq, double relhighcutofffreq, int filterorder) {
			Int32 samples = time.Length;
			double[] tempFiltered = new double[samples];
			double[] timeFiltered = new double[samples];
			IIRFilter iirFilterLow = IIRFilter.CreateLowPassFilter(relhighcutofffreq, 0, filterorder, IIRFilterType.Butterworth);
			IIRFilter iirFilterHigh = IIRFilter.CreateHighPassFilter(rellowcutofffreq, 0, filterorder, IIRFilterType.Butterworth);
			iirFilterLow.Filter(time.ToArray(), tempFiltered, samples);
			iirFilterHigh.Filter(tempFiltered, timeFiltered, samples);
			return timeFiltered;
		}

		/// <summary>
		/// 2D array round trip through the band-pass matrix overload.
		/// </summary>
		public static double[,] IIRBandPassFilterButterworth(double[,] time, double rellowcutofffreq, double relhighcutofffreq, int filterorder) {
			double[,] timeFiltered = IIRBandPassFilterButterworth(Matrix<double>.Build.DenseOfArray(time), rellowcutofffreq, relhighcutofffreq, filterorder).ToArray();
			return timeFiltered;
		}

		/// <summary>
		/// Chebyshev low-pass. It takes the same steps as the Butterworth version but passes the
		/// caller's ripple through to the design, unchanged and unchecked.
		/// </summary>
		public static Vector<double> IIRLowPassChebyshev(Vector<double> time, double relcutofffreq, double ripple, int filterorder) {
			Int32 samples = time.Count;
			double[] timeFiltered = new double[samples];
			IIRFilter iirFilter = IIRFilter.CreateLowPassFilter(relcutofffreq, ripple, filterorder, IIRFilterType.Chebyshev);
			iirFilter.Filter(time.ToArray(), timeFiltered, samples);
			return Vector<double>.Build.Dense(timeFiltered);
		}

		/// <summary>
		/// Per-column Chebyshev low-pass with a new filter for each column. The output keeps the
		/// input's shape.
		/// </summary>
		public static Matrix<double> IIRLowPassFilterChebyshev(Matrix<double> time, double relcutofffreq, double ripple, int filterorder) {
			Matrix<double> timeFiltered = Matrix<double>.Build.Dense(time.RowCount, time.ColumnCount);
			for (Int32 i = 0; i < time.ColumnCount; i++) {
				IIRFilter iirFilter = IIRFilter.CreateLowPassFilter(relcutofffreq, ripple, filterorder, IIRFilterType.Chebyshev);
				Int32 samples = time.RowCount;
				double[] timeFilteredPerColumn = new double[samples];
				iirFilter.Filter(time.Column(i).ToArray(), timeFilteredPerColumn, samples);
				timeFiltered.SetColumn(i, timeFilteredPerColumn);
			}
			return timeFiltered;
		}

		/// <summary>
		/// Chebyshev high-pass on a vector, with an output as long as the input.
		/// </summary>
		public static Vector<double> IIRHighPassFilterChebyshev(Vector<double> time, double relcutofffreq, double ripple, int filterorder) {
			Int32 samples = time.Count;
			double[] timeFiltered = new double[samples];
			IIRFilter iirFilter = IIRFilter.CreateHighPassFilter(relcutofffreq, ripple, filterorder, IIRFilterType.Chebyshev);
			iirFilter.Filter(time.ToArray(), timeFiltered, samples);
			return Vector<double>.Build.Dense(timeFiltered);
		}

		/// <summary>
		/// Per-column Chebyshev high-pass, as in the low-pass matrix overload.
		/// </summary>
		public static Matrix<double> IIRHighPassFilterChebyshev(Matrix<double> time, double relcutofffreq, double ripple, int filterorder) {
			Matrix<double> timeFiltered = Matrix<double>.Build.Dense(time.RowCount, time.ColumnCount);
			for (Int32 i = 0; i < time.ColumnCount; i++) {
				IIRFilter iirFilter = IIRFilter.CreateHighPassFilter(relcutofffreq, ripple, filterorder, IIRFilterType.Chebyshev);
				Int32 samples = time.RowCount;
				double[] timeFilteredPerColumn = new double[samples];
				iirFilter.Filter(time.Column(i).ToArray(), timeFilteredPerColumn, samples);
				timeFiltered.SetColumn(i, timeFilteredPerColumn);
			}
			return timeFiltered;
		}

		/// <summary>
		/// Chebyshev band-pass made from a low-pass at the upper edge and a high-pass at the lower
		/// edge. Both stages use the same ripple and order.
		/// </summary>
		public static Vector<double> IIRBandPassFilterChebyshev(Vector<double> time, double rellowcutofffreq, double relhighcutofffreq, double ripple, int filterorder) {
			Int32 samples = time.Count;
			double[] tempFiltered = new double[samples];
			double[] timeFiltered = new double[samples];
			IIRFilter iirFilterLow = IIRFilter.CreateLowPassFilter(relhighcutofffreq, ripple, filterorder, IIRFilterType.Chebyshev);
			IIRFilter iirFilterHigh = IIRFilter.CreateHighPassFilter(rellowcutofffreq, ripple, filterorder, IIRFilterType.Chebyshev);
			iirFilterLow.Filter(time.ToArray(), tempFiltered, samples);
			iirFilterHigh.Filter(tempFiltered, timeFiltered, samples);
			return Vector<double>.Build.Dense(timeFiltered);
		}

		/// <summary>
		/// Both Chebyshev stages are rebuilt for each column, and the intermediate buffer is
		/// allocated again for each column.
		/// </summary>
		public static Matrix<double> IIRBandPassFilterChebyshev(Matrix<double> time, double rellowcutofffreq, double relhighcutofffreq, double ripple, int filterorder) {
			Matrix<double> timeFiltered = Matrix<double>.Build.Dense(time.RowCount, time.ColumnCount);
			for (Int32 i = 0; i < time.ColumnCount; i++) {
				IIRFilter iirFilterLow = IIRFilter.CreateLowPassFilter(relhighcutofffreq, ripple, filterorder, IIRFilterType.Chebyshev);
				IIRFilter iirFilterHigh = IIRFilter.CreateHighPassFilter(rellowcutofffreq, ripple, filterorder, IIRFilterType.Chebyshev);
				Int32 samples = time.RowCount;
				double[] tempFiltered = new double[samples];
				double[] timeFilteredPerColumn = new double[samples];
				iirFilterLow.Filter(time.Column(i).ToArray(), tempFiltered, samples);
				iirFilterHigh.Filter(tempFiltered, timeFilteredPerColumn, samples);
				timeFiltered.SetColumn(i, timeFilteredPerColumn);
			}
			return timeFiltered;
		}
		/// <summary>
		/// Array form of the Chebyshev low-pass, with an output as long as the input.
		/// </summary>
		public static double[] IIRLowPassChebyshev(double[] time, double relcutofffreq, double ripple, int filterorder) {
			Int32 samples = time.Length;
			double[] timeFiltered = new double[samples];
			IIRFilter iirFilter = IIRFilter.CreateLowPassFilter(relcutofffreq, ripple, filterorder, IIRFilterType.Chebyshev);
			iirFilter.Filter(time.ToArray(), timeFiltered, samples);
			return timeFiltered;
		}

		/// <summary>
		/// 2D array round trip through the Chebyshev low-pass matrix overload.
		/// </summary>
		public static double[,] IIRLowPassFilterChebyshev(double[,] time, double relcutofffreq, double ripple, int filterorder) {
			double[,] timeFiltered = IIRLowPassFilterChebyshev(Matrix<double>.Build.DenseOfArray(time), relcutofffreq, ripple, filterorder).ToArray();
			return timeFiltered;
		}

		/// <summary>
		/// Array form of the Chebyshev high-pass.
		/// </summary>
		public static double[] IIRHighPassFilterChebyshev(double[] time, double relcutofffreq, double ripple, int filterorder) {
			Int32 samples = time.Length;
			double[] timeFiltered = new double[samples];
			IIRFilter iirFilter = IIRFilter.CreateHighPassFilter(relcutofffreq, ripple, filterorder, IIRFilterType.Chebyshev);
			iirFilter.Filter(time.ToArray(), timeFiltered, samples);
			return timeFiltered;
		}

		/// <summary>
		/// 2D array round trip through the Chebyshev high-pass matrix overload.
		/// </summary>
		public static double[,] IIRHighPassFilterChebyshev(double[,] time, double relcutofffreq, double ripple, int filterorder) {
			double[,] timeFiltered = IIRHighPassFilterChebyshev(Matrix<double>.Build.DenseOfArray(time), relcutofffreq, ripple, filterorder).ToArray();
			return timeFiltered;
		}

		/// <summary>
		/// Array form of the two-stage Chebyshev band-pass.
		/// </summary>
		public static double[] IIRBandPassFilterChebyshev(double[] time, double rellowcutofffreq, double relhighcutofffreq, double ripple, int filterorder) {
			Int32 samples = time.Length;
			double[] tempFiltered = new double[samples];
			double[] timeFiltered = new double[samples];
			IIRFilter iirFilterLow = IIRFilter.CreateLowPassFilter(relhighcutofffreq, ripple, filterorder, IIRFilterType.Chebyshev);
			IIRFilter iirFilterHigh = IIRFilter.CreateHighPassFilter(rellowcutofffreq, ripple, filterorder, IIRFilterType.Chebyshev);
			iirFilterLow.Filter(time.ToArray(), tempFiltered, samples);
			iirFilterHigh.Filter(tempFiltered, timeFiltered, samples);
			return timeFiltered;
		}

		/// <summary>
		/// 2D array round trip through the Chebyshev band-pass matrix overload.
		/// </summary>
		public static double[,] IIRBandPassFilterChebyshev(double[,] time, double rellowcutofffreq, double relhighcutofffreq, double ripple, int filterorder) {
			double[,] timeFiltered = IIRBandPassFilterChebyshev(Matrix<double>.Build.DenseOfArray(time), rellowcutofffreq, relhighcutofffreq, ripple, filterorder).ToArray();
			return timeFiltered;
		}

		/// <summary>
		/// FIR low-pass on a vector. Any earlier low-pass filter in the shared field is disposed
		/// first. The new filter gets filterorder + 1 taps and a Hamming window and replaces it in
		/// the field.
		/// </summary>
		public static Vector<double> FIRLowPassFilter(Vector<double> time, double relcutofffreq, Int32 filterorder) {
			Int32 samples = time.Count;
			double[] timeFiltered = new double[samples];
			DisposeFIRLowPassFilter();
			firLowPassFilter = FIRFilter.CreateLowpassFilter(relcutofffreq, (filterorder + 1), WinType.Hamming, true);
			firLowPassFilter.Filter(time.ToArray(), timeFiltered, samples);
			// Drops the first filterorder / 2 outputs, using integer division. For example, with
			// 1000 samples and filterorder 64 (65 taps), the offset is 32 and 968 values are
			// returned; filterorder 65 gives the same offset, 32. If samples is less than
			// filterorder / 2, the count is negative and ArraySegment throws.
			return Vector<double>.Build.Dense(new ArraySegment<double>(timeFiltered, (Int32)(filterorder / 2), samples - (Int32)(filterorder / 2)).ToArray());
		}

		/// <summary>
		/// Block-wise FIR low-pass. The first block creates the filter and trims it like the
		/// one-shot call. Later blocks reuse the same filter object, so whatever state it holds
		/// carries over from the previous block.
		/// </summary>
		public static Vector<double> FIRLowPassFilter(Vector<double> time, Boolean firstblock, double relcutofffreq, Int32 filterorder) {
			if (firstblock) {
				Int32 samples = time.Count;
				double[] timeFiltered = new double[samples];
				// Stored in the static field so that later calls with firstblock false can reach
				// it. Those calls need this one to have run first, because they use the field as
				// it stands.
				firLowPassFilter = FIRFilter.CreateLowpassFilter(relcutofffreq, (filterorder + 1), WinType.Hamming, true);
				firLowPassFilter.Filter(time.ToArray(), timeFiltered, samples);
				return Vector<double>.Build.Dense(new ArraySegment<double>(timeFiltered, (Int32)(filterorder / 2), samples - (Int32)(filterorder / 2)).ToArray());
			}
			else {
				Int32 samples = time.Count;
				double[] timeFiltered = new double[samples];
				firLowPassFilter.Filter(time.ToArray(), timeFiltered, samples);
				// Later blocks are not trimmed, because the offset is applied only once, to the
				// first block. Across all blocks the output is therefore filterorder / 2 samples
				// shorter than the input in total.
				return Vector<double>.Build.Dense(new ArraySegment<double>(timeFiltered, 0, samples).ToArray());
			}
		}

		/// <summary>
		/// Each column is filtered on its own with a new filter object. The result has
		/// filterorder / 2 fewer rows than the input, and a negative row count makes the matrix
		/// builder throw.
		/// </summary>
		public static Matrix<double> FIRLowPassFilter(Matrix<double> time, double relcutofffreq, Int32 filterorder) {
			Matrix<double> timeFiltered = Matrix<double>.Build.Dense(time.RowCount - (Int32)(filterorder / 2), time.ColumnCount);
			for (Int32 i = 0; i < time.ColumnCount; i++) {
				DisposeFIRLowPassFilter();
				// Each column disposes the previous column's filter and builds a new one, so
				// columns do not share state. After the loop, the field still holds the filter for
				// the last column.
				firLowPassFilter = FIRFilter.CreateLowpassFilter(relcutofffreq, (filterorder + 1), WinType.Hamming, true);
				Int32 samples = time.RowCount;
				double[] timeFilteredPerColumn = new double[samples];
				firLowPassFilter.Filter(time.Column(i).ToArray(), timeFilteredPerColumn, samples);
				// Each column is trimmed by the same offset used to size the output. For example,
				// 500 rows with filterorder 20 give 490 rows per column.
				timeFiltered.SetColumn(i, new ArraySegment<double>(timeFilteredPerColumn, (Int32)(filterorder / 2), samples - (Int32)(filterorder / 2)).ToArray());
			}
			return timeFiltered;
		}

		/// <summary>
		/// FIR high-pass on a vector, with the same tap count, window and trimming as the low-pass.
		/// The filter is stored in its own shared field.
		/// </summary>
		public static Vector<double> FIRHighPassFilter(Vector<double> time, double relcutofffreq, Int32 filterorder) {
			Int32 samples = time.Count;
			double[] timeFiltered = new double[samples];
			firHighPassFilter = FIRFilter.CreateHighpassFilter(relcutofffreq, (filterorder + 1), WinType.Hamming, true);
			firHighPassFilter.Filter(time.ToArray(), timeFiltered, samples);
			return Vector<double>.Build.Dense(new ArraySegment<double>(timeFiltered, (Int32)(filterorder / 2), samples - (Int32)(filterorder / 2)).ToArray());
		}

		/// <summary>
		/// Per-column FIR high-pass that builds a new filter for each column, with every column
		/// trimmed by filterorder / 2 rows.
		/// </summary>
		public static Matrix<double> FIRHighPassFilter(Matrix<double> time, double relcutofffreq, Int32 filterorder) {
			Matrix<double> timeFiltered = Matrix<double>.Build.Dense(time.RowCount - (Int32)(filterorder / 2), time.ColumnCount);
			for (Int32 i = 0; i < time.ColumnCount; i++) {
				DisposeFIRHighPassFilter();
				firHighPassFilter = FIRFilter.CreateHighpassFilter(relcutofffreq, (filterorder + 1), WinType.Hamming, true);
				Int32 samples = time.RowCount;
				double[] timeFilteredPerColumn = new double[samples];
				firHighPassFilter.Filter(time.Column(i).ToArray(), timeFilteredPerColumn, samples);
				timeFiltered.SetColumn(i, new ArraySegment<double>(timeFilteredPerColumn, (Int32)(filterorder / 2), samples - (Int32)(filterorder / 2)).ToArray());
			}
			return timeFiltered;
		}

		/// <summary>
		/// FIR band-pass built as one filter from both edges, not as a cascade like the IIR
		/// band-pass. The output is trimmed by filterorder / 2.
		/// </summary>
		public static Vector<double> FIRBandPassFilter(Vector<double> time, double rellowcutofffreq, double relhighcutofffreq, Int32 filterorder) {
			Int32 samples = time.Count;
			double[] timeFiltered = new double[samples];
			firBandPassFilter = FIRFilter.CreateBandPassFilter(rellowcutofffreq, relhighcutofffreq, (filterorder + 1), WinType.Hamming, true);
			firBandPassFilter.Filter(time.ToArray(), timeFiltered, samples);
			return Vector<double>.Build.Dense(new ArraySegment<double>(timeFiltered, (Int32)(filterorder / 2), samples - (Int32)(filterorder / 2)).ToArray());
		}

		/// <summary>
		/// Block-wise FIR band-pass. It follows the same first-block and later-block rules as the
		/// block-wise low-pass, using the band-pass field.
		/// </summary>
		public static Vector<double> FIRBandPassFilter(Vector<double> time, Boolean firstblock, double rellowcutofffreq, double relhighcutofffreq, Int32 filterorder) {
			if (firstblock) {
				Int32 samples = time.Count;
				double[] timeFiltered = new double[samples];
				firBandPassFilter = FIRFilter.CreateBandPassFilter(rellowcutofffreq, relhighcutofffreq, (filterorder + 1), WinType.Hamming, true);
				firBandPassFilter.Filter(time.ToArray(), timeFiltered, samples);
				return Vector<double>.Build.Dense(new ArraySegment<double>(timeFiltered, (Int32)(filterorder / 2), samples - (Int32)(filterorder / 2)).ToArray());
			}
			else {
				Int32 samples = time.Count;
				double[] timeFiltered = new double[samples];
				// Reuses the filter created by the first block, and the whole block is returned.
				firBandPassFilter.Filter(time.ToArray(), timeFiltered, samples);
				return Vector<double>.Build.Dense(new ArraySegment<double>(timeFiltered, 0, samples).ToArray());
			}
		}

		/// <summary>
		/// Per-column FIR band-pass that disposes and rebuilds the filter for each column.
		/// </summary>
		public static Matrix<double> FIRBandPassFilter(Matrix<double> time, double rellowcutofffreq, double relhighcutofffreq, Int32 filterorder) {
			Matrix<double> timeFiltered = Matrix<double>.Build.Dense(time.RowCount - (Int32)(filterorder / 2), time.ColumnCount);
			for (Int32 i = 0; i < time.ColumnCount; i++) {
				DisposeFIRBandPassFilter();
				firBandPassFilter = FIRFilter.CreateBandPassFilter(rellowcutofffreq, relhighcutofffreq, (filterorder + 1), WinType.Hamming, true);
				Int32 samples = time.RowCount;
				double[] timeFilteredPerColumn = new double[samples];
				firBandPassFilter.Filter(time.Column(i).ToArray(), timeFilteredPerColumn, samples);
				timeFiltered.SetColumn(i, new ArraySegment<double>(timeFilteredPerColumn, (Int32)(filterorder / 2), samples - (Int32)(filterorder / 2)).ToArray());
			}
			return timeFiltered;
		}

		/// <summary>
		/// FIR band-stop on a vector, built as one filter from both edges and trimmed by
		/// filterorder / 2.
		/// </summary>
		public static Vector<double> FIRBandStopFilter(Vector<double> time, double rellowcutofffreq, double relhighcutofffreq, Int32 filterorder) {
			Int32 samples = time.Count;
			double[] timeFiltered = new double[samples];
			firBandStopFilter = FIRFilter.CreateBandStopFilter(rellowcutofffreq, relhighcutofffreq, (filterorder + 1), WinType.Hamming, true);
			firBandStopFilter.Filter(time.ToArray(), timeFiltered, samples);
			return Vector<double>.Build.Dense(new ArraySegment<double>(timeFiltered, (Int32)(filterorder / 2), samples - (Int32)(filterorder / 2)).ToArray());
		}

		/// <summary>
		/// Per-column FIR band-stop with a new filter for each column, trimmed to RowCount -
		/// filterorder / 2 rows.
		/// </summary>
		public static Matrix<double> FIRBandStopFilter(Matrix<double> time, double rellowcutofffreq, double relhighcutofffreq, Int32 filterorder) {
			Matrix<double> timeFiltered = Matrix<double>.Build.Dense(time.RowCount - (Int32)(filterorder / 2), time.ColumnCount);
			for (Int32 i = 0; i < time.ColumnCount; i++) {
				DisposeFIRBandStopFilter();
				firBandStopFilter = FIRFilter.CreateBandStopFilter(rellowcutofffreq, relhighcutofffreq, (filterorder + 1), WinType.Hamming, true);
				Int32 samples = time.RowCount;
				double[] timeFilteredPerColumn = new double[samples];
				firBandStopFilter.Filter(time.Column(i).ToArray(), timeFilteredPerColumn, samples);
				timeFiltered.SetColumn(i, new ArraySegment<double>(timeFilteredPerColumn, (Int32)(filterorder / 2), samples - (Int32)(filterorder / 2)).ToArray());
			}
			return timeFiltered;
		}
		/// <summary>
		/// Array form of the FIR low-pass. It returns a new array shorter than the input by
		/// filterorder / 2.
		/// </summary>
		public static double[] FIRLowPassFilter(double[] time, double relcutofffreq, Int32 filterorder) {
			Int32 samples = time.Length;
			double[] timeFiltered = new double[samples];
			firLowPassFilter = FIRFilter.CreateLowpassFilter(relcutofffreq, (filterorder + 1), WinType.Hamming, true);
			firLowPassFilter.Filter(time.ToArray(), timeFiltered, samples);
			return new ArraySegment<double>(timeFiltered, (Int32)(filterorder / 2), samples - (Int32)(filterorder / 2)).ToArray();
		}

		/// <summary>
		/// 2D array round trip through the per-column FIR low-pass. The result has filterorder / 2
		/// fewer rows than the input.
		/// </summary>
		public static double[,] FIRLowPassFilter(double[,] time, double relcutofffreq, Int32 filterorder) {
			double[,] timeFiltered = FIRLowPassFilter(Matrix<double>.Build.DenseOfArray(time), relcutofffreq, filterorder).ToArray();
			return timeFiltered;
		}

		/// <summary>
		/// Array form of the FIR high-pass, with the same trimming.
		/// </summary>
		public static double[] FIRHighPassFilter(double[] time, double relcutofffreq, Int32 filterorder) {
			Int32 samples = time.Length;
			double[] timeFiltered = new double[samples];
			firHighPassFilter = FIRFilter.CreateHighpassFilter(relcutofffreq, (filterorder + 1), WinType.Hamming, true);
			firHighPassFilter.Filter(time.ToArray(), timeFiltered, samples);
			return new ArraySegment<double>(timeFiltered, (Int32)(filterorder / 2), samples - (Int32)(filterorder / 2)).ToArray();
		}

		/// <summary>
		/// 2D array round trip through the per-column FIR high-pass.
		/// </summary>
		public static double[,] FIRHighPassFilter(double[,] time, double relcutofffreq, Int32 filterorder) {
			double[,] timeFiltered = FIRHighPassFilter(Matrix<double>.Build.DenseOfArray(time), relcutofffreq, filterorder).ToArray();
			return timeFiltered;
		}

		/// <summary>
		/// Array form of the FIR band-pass, with the same trimming.
		/// </summary>
		public static double[] FIRBandPassFilter(double[] time, double rellowcutofffreq, double relhighcutofffreq, Int32 filterorder) {
			Int32 samples = time.Length;
			double[] timeFiltered = new double[samples];
			firBandPassFilter = FIRFilter.CreateBandPassFilter(rellowcutofffreq, relhighcutofffreq, (filterorder + 1), WinType.Hamming, true);
			firBandPassFilter.Filter(time.ToArray(), timeFiltered, samples);
			return new ArraySegment<double>(timeFiltered, (Int32)(filterorder / 2), samples - (Int32)(filterorder / 2)).ToArray();
		}

		/// <summary>
		/// 2D array round trip through the per-column FIR band-pass.
		/// </summary>
		public static double[,] FIRBandPassFilter(double[,] time, double rellowcutofffreq, double relhighcutofffreq, Int32 filterorder) {
			double[,] timeFiltered = FIRBandPassFilter(Matrix<double>.Build.DenseOfArray(time), rellowcutofffreq, relhighcutofffreq, filterorder).ToArray();
            return timeFiltered;
		}

		/// <summary>
		/// Array form of the FIR band-stop, with the same trimming.
		/// </summary>
		public static double[] FIRBandStopFilter(double[] time, double rellowcutofffreq, double relhighcutofffreq, Int32 filterorder) {
			Int32 samples = time.Length;
			double[] timeFiltered = new double[samples];
			firBandStopFilter = FIRFilter.CreateBandStopFilter(rellowcutofffreq, relhighcutofffreq, filterorder + 1, WinType.Hamming, true);
			firBandStopFilter.Filter(time.ToArray(), timeFiltered, samples);
			return new ArraySegment<double>(timeFiltered, (Int32)(filterorder / 2), samples - (Int32)(filterorder / 2)).ToArray();
		}

		/// <summary>
		/// 2D array round trip through the per-column FIR band-stop.
		/// </summary>
		public static double[,] FIRBandStopFilter(double[,] time, double rellowcutofffreq, double relhighcutofffreq, Int32 filterorder) {
            double[,] timeFiltered = FIRBandStopFilter(Matrix<double>.Build.DenseOfArray(time), rellowcutofffreq, relhighcutofffreq, filterorder).ToArray();
            return timeFiltered;
		}

		/// <summary>
		/// FIR filter whose kernel is designed from a sampled complex frequency response. frf[j] is
		/// taken as the response at frequency j * df. fs / 2 is passed as the design's upper
		/// frequency. gainfrequency defaults to -1 and is passed on unchanged.
		/// </summary>
		public static Vector<double> FIRCustomFilter(Vector<double> time, Vector<System.Numerics.Complex> frf, double df, double fs, Int32 filterorder, double gainfrequency = -1) {
			Int32 samples = time.Count;
			double[] timeFiltered = new double[samples];
			double[] frequencies = new double[frf.Count];
			double[] realparts = new double[frf.Count];
			double[] imgparts = new double[frf.Count];
			for(Int32 j = 0; j < frf.Count; j++) {
				// Builds a uniform grid that starts at 0. For example, df 0.5 and four frf points
				// give 0, 0.5, 1 and 1.5. The real and imaginary parts are split into parallel
				// arrays, because that is how the design call takes them.
				frequencies[j] = j * df;
				realparts[j] = frf[j].Real;
				imgparts[j] = frf[j].Imaginary;
			}
			FIRDirect<double> firArbKernel = FIRFilterDesign.CreateFIRSymmetricArbitraryRealImaginaryWithReferenceFrequency(filterorder, fs / 2.0, frequencies, realparts, imgparts, WinType.Hamming, gainfrequency);
            firCustomFilter = FIRFilter.CreateFilter(firArbKernel);
			firCustomFilter.Filter(time.ToArray(), timeFiltered, samples);
			// Trimmed by filterorder / 2, as in the windowed FIR paths.
			return Vector<double>.Build.Dense(new ArraySegment<double>(timeFiltered, filterorder / 2, samples - filterorder / 2).ToArray());
		}

		/// <summary>
		/// Block-wise custom FIR. Only the first block designs a kernel. Later blocks ignore frf,
		/// df, fs and gainfrequency and reuse the stored filter, so a new response takes effect
		/// only with firstblock true.
		/// </summary>
		public static Vector<double> FIRCustomFilter(Vector<double> time, Boolean firstblock, Vector<System.Numerics.Complex> frf, double df, double fs, Int32 filterorder, double gainfrequency = -1) {
			if (firstblock) {
				Int32 samples = time.Count;
				double[] timeFiltered = new double[samples];
				double[] frequencies = new double[frf.Count];
				double[] realparts = new double[frf.Count];
				double[] imgparts = new double[frf.Count];
				for (Int32 j = 0; j < frf.Count; j++) {
					frequencies[j] = j * df;
					realparts[j] = frf[j].Real;
					imgparts[j] = frf[j].Imaginary;
				}
				FIRDirect<double> firArbKernel = FIRFilterDesign.CreateFIRSymmetricArbitraryRealImaginaryWithReferenceFrequency(filterorder, fs / 2.0, frequencies, realparts, imgparts, WinType.Hamming, gainfrequency);
				firCustomFilter = FIRFilter.CreateFilter(firArbKernel);
				firCustomFilter.Filter(time.ToArray(), timeFiltered, samples);
				return Vector<double>.Build.Dense(new ArraySegment<double>(timeFiltered, filterorder / 2, samples - filterorder / 2).ToArray());
			}
			else {
				Int32 samples = time.Count;
				double[] timeFiltered = new double[samples];
				firCustomFilter.Filter(time.ToArray(), timeFiltered, samples);
				return Vector<double>.Build.Dense(new ArraySegment<double>(timeFiltered, 0, samples).ToArray());
			}
		}

		/// <summary>
		/// The kernel is designed once, before the loop. Each column then gets a new filter object
		/// created from that same kernel, so columns share coefficients but no filter state.
		/// </summary>
		public static Matrix<double> FIRCustomFilter(Matrix<double> time, Vector<System.Numerics.Complex> frf, double df, double fs, Int32 filterorder, double gainfrequency = -1) {
			Matrix<double> timeFiltered = Matrix<double>.Build.Dense(time.RowCount - (Int32)(filterorder / 2), time.ColumnCount);
			double[] frequencies = new double[frf.Count];
			double[] realparts = new double[frf.Count];
			double[] imgparts = new double[frf.Count];
			for (Int32 j = 0; j < frf.Count; j++) {
				frequencies[j] = j * df;
				realparts[j] = frf[j].Real;
				imgparts[j] = frf[j].Imaginary;
			}
			FIRDirect<double> firArbKernel = FIRFilterDesign.CreateFIRSymmetricArbitraryRealImaginaryWithReferenceFrequency(filterorder, fs / 2.0, frequencies, realparts, imgparts, WinType.Hamming, gainfrequency);
			for (Int32 i = 0; i < time.ColumnCount; i++) {
				DisposeFIRCustomFilter();
				firCustomFilter = FIRFilter.CreateFilter(firArbKernel);
				Int32 samples = time.RowCount;
				double[] timeFilteredPerColumn = new double[samples];
				firCustomFilter.Filter(time.Column(i).ToArray(), timeFilteredPerColumn, samples);
				// Each column is trimmed by filterorder / 2, matching the row count chosen when
				// the output matrix was allocated.
				timeFiltered.SetColumn(i, new ArraySegment<double>(timeFilteredPerColumn, filterorder / 2, samples - filterorder / 2).ToArray());
			}
			return timeFiltered;
		}


		/// <summary>
		/// Block-wise custom FIR for a response sampled at the caller's frequencies instead of a
		/// uniform df grid. frequencies is passed through as given and is expected to line up with
		/// frf index by index.
		/// </summary>
		public static Vector<double> FIRCustomFilter(Vector<double> time, Boolean firstblock, Vector<System.Numerics.Complex> frf, double[] frequencies, double fs, Int32 filterorder, double gainfrequency = -1) {
			if (firstblock) {
				Int32 samples = time.Count;
				double[] timeFiltered = new double[samples];
				double[] realparts = new double[frf.Count];
				double[] imgparts = new double[frf.Count];
				for (Int32 j = 0; j < frf.Count; j++) {
					realparts[j] = frf[j].Real;
					imgparts[j] = frf[j].Imaginary;
				}
				// Unlike the df overloads, no frequency grid is built here. The caller's array
				// goes straight into the design call.
				FIRDirect<double> firArbKernel = FIRFilterDesign.CreateFIRSymmetricArbitraryRealImaginaryWithReferenceFrequency(filterorder, fs / 2.0, frequencies, realparts, imgparts, WinType.Hamming, gainfrequency);
				firCustomFilter = FIRFilter.CreateFilter(firArbKernel);
				firCustomFilter.Filter(time.ToArray(), timeFiltered, samples);
				return Vector<double>.Build.Dense(new ArraySegment<double>(timeFiltered, filterorder / 2, samples - filterorder / 2).ToArray());
			}
			else {
				Int32 samples = time.Count;
				double[] timeFiltered = new double[samples];
				firCustomFilter.Filter(time.ToArray(), timeFiltered, samples);
				return Vector<double>.Build.Dense(new ArraySegment<double>(timeFiltered, 0, samples).ToArray());
			}
		}

		/// <summary>
		/// Per-column custom FIR using the caller's frequency array. The kernel is designed once
		/// and each column gets a new filter object created from it.
		/// </summary>
		public static Matrix<double> FIRCustomFilter(Matrix<double> time, Vector<System.Numerics.Complex> frf, double[] frequencies, double fs, Int32 filterorder, double gainfrequency = -1) {
			Matrix<double> timeFiltered = Matrix<double>.Build.Dense(time.RowCount - (Int32)(filterorder / 2), time.ColumnCount);
			double[] realparts = new double[frf.Count];
			double[] imgparts = new double[frf.Count];
			for (Int32 j = 0; j < frf.Count; j++) {
				realparts[j] = frf[j].Real;
				imgparts[j] = frf[j].Imaginary;
			}
			FIRDirect<double> firArbKernel = FIRFilterDesign.CreateFIRSymmetricArbitraryRealImaginaryWithReferenceFrequency(filterorder, fs / 2.0, frequencies, realparts, imgparts, WinType.Hamming, gainfrequency);
			for (Int32 i = 0; i < time.ColumnCount; i++) {
				DisposeFIRCustomFilter();
				firCustomFilter = FIRFilter.CreateFilter(firArbKernel);
				Int32 samples = time.RowCount;
				double[] timeFilteredPerColumn = new double[samples];
				firCustomFilter.Filter(time.Column(i).ToArray(), timeFilteredPerColumn, samples);
				timeFiltered.SetColumn(i, new ArraySegment<double>(timeFilteredPerColumn, filterorder / 2, samples - filterorder / 2).ToArray());
			}
			return timeFiltered;
		}

		/// <summary>
		/// Releases the stored low-pass filter and clears the field, so a second call does nothing.
		/// After this, a block-wise call needs firstblock true again.
		/// </summary>
		public static void DisposeFIRLowPassFilter() {
			if (firLowPassFilter != null) {
				firLowPassFilter.Dispose();
				firLowPassFilter = null;
			}
		}
		/// <summary>
		/// Same release-and-clear for the high-pass field.
		/// </summary>
		public static void DisposeFIRHighPassFilter() {
			if (firHighPassFilter != null) {
				firHighPassFilter.Dispose();
				firHighPassFilter = null;
			}
		}
		/// <summary>
		/// Same release-and-clear for the band-pass field, which the block-wise band-pass reads on
		/// later blocks.
		/// </summary>
		public static void DisposeFIRBandPassFilter() {
			if (firBandPassFilter != null) {
				firBandPassFilter.Dispose();
				firBandPassFilter = null;
			}
		}
		/// <summary>
		/// Same release-and-clear for the band-stop field.
		/// </summary>
		public static void DisposeFIRBandStopFilter() {
			if (firBandStopFilter != null) {
				firBandStopFilter.Dispose();
				firBandStopFilter = null;
			}
		}
		/// <summary>
		/// Same release-and-clear for the custom field. The per-column custom overloads call this
		/// for every column, before each new filter is created.
		/// </summary>
		public static void DisposeFIRCustomFilter() {
			if (firCustomFilter != null) {
				firCustomFilter.Dispose();
				firCustomFilter = null;
			}
		}
	}
}
