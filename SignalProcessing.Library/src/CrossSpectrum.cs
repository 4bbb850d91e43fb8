/*
 * Computes element-wise cross-spectra, where each index holds one spectrum multiplied by the
 * complex conjugate of another, plus plain conjugation. It handles vectors, a vector against each
 * matrix column, a matrix column against a vector, and per-row outer products of two matrices. The
 * MathNet Vector and Matrix overloads do the work; the Complex array overloads either repeat the
 * same loop on arrays or convert to MathNet types, call the matching overload and convert back.
 * Because every index is independent, most methods split the index range with Partitioner.Create
 * and fill a newly built result in Parallel.ForEach, running matrix columns or column pairs one
 * after another. The plain Calculate overloads leave index 0 (or row 0) unscaled and halve every
 * later index, while the CalculateBasedOnHarmonic overloads halve every index, 0 included.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Threading.Tasks;
using MathNet.Numerics.LinearAlgebra;

namespace SignalProcessing.Library
{
    /// <summary>
    /// Holds no state; the inputs are only read and every result is newly allocated, so concurrent
    /// calls share nothing but the arguments passed in.
    /// </summary>
    internal static class CrossSpectrum
    {
        #region Complex Vector Power Spectrum by parallel

        // Cross-spectrum stands for power spectrum while a and b are same
        // Hermitian multiplication for normal power spectrum G[aa](f) = FFT[ab] * conj(FFT[ab]) 
        public static Vector<Complex> Calculate(Vector<Complex> spectrumA, Vector<Complex> spectrumB)
        {
            // The result length follows A, and B is read at the same indices, so B must be at
            // least as long. A shorter B throws inside the parallel loop, surfacing as an
            // AggregateException. A needs at least two elements, because index 0 is read directly
            // and Partitioner.Create(1, size) rejects a range whose end does not exceed its start.
            int size = spectrumA.Count;
            var m_crossspectrum = Vector<Complex>.Build.Dense(size);
            // Index 0 keeps the full product while later indices are halved. For example, A=2+1i
            // and B=1+1i give (2+1i)(1-1i)=3-1i here, but 1.5-0.5i at any other index. When A and
            // B are the same spectrum the product is the real value |a|^2, so 3+4i gives 25.
            m_crossspectrum[0] = spectrumA[0] * Complex.Conjugate(spectrumB[0]);

            // create partitioner
            var rangePartitioner = Partitioner.Create(1, size);

            // Each chunk writes only its own indices of the dense result, so no two threads write
            // the same element. ForEach returns only after every chunk finishes, so the vector is
            // complete by the return.
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_crossspectrum[i] = (spectrumA[i] * Complex.Conjugate(spectrumB[i])) * 0.5;
                }
            });
            return m_crossspectrum;
        }

        // Cross-spectrum stands for power spectrum while a and b are same
        // Hermitian multiplication
        public static Vector<Complex> CalculateBasedOnHarmonic(Vector<Complex> harmonicspectrumA, Vector<Complex> harmonicspectrumB)
        {
            // Unlike Calculate, no index is special: the range starts at 0 and every product is
            // halved, so 2+1i with 1+1i gives 1.5-0.5i even at index 0. An empty input makes
            // Partitioner.Create(0, 0) throw.
            int size = harmonicspectrumA.Count;
            var m_crossspectrum = Vector<Complex>.Build.Dense(size);

            // create partitioner
            var rangePartitioner = Partitioner.Create(0, size);

            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_crossspectrum[i] = (harmonicspectrumA[i] * Complex.Conjugate(harmonicspectrumB[i])) * 0.5;
                }
            });
            return m_crossspectrum;
        }
        #endregion

        #region Matrix (same rank) multiplication by parallel

        // Hermitian multiplication,
        // spectrum A = vector size(m)
        // spectrum B = matrix size(m, n)
        public static Matrix<Complex> Calculate(Vector<Complex>spectrumA, Matrix<Complex> spectrumB)
        {
            // The result takes B's shape, and output column j holds A times the conjugate of B's
            // column j, row by row. A is indexed by row, so it needs at least RowCount elements;
            // any extra elements are ignored.
            int m = spectrumB.RowCount;
            int n = spectrumB.ColumnCount;
            var m_crossspectrum = Matrix<Complex>.Build.Dense(m, n);

            // for looping sensor * sensor
            for (int j = 0; j < n; j++)
            {
                // Columns run in sequence on the calling thread, and only the rows within one
                // column are spread over threads, so each column starts its own ForEach.
                int size = m;
                // Row 0 of every column stays unhalved, matching the vector Calculate, and
                // RowCount must be at least 2 for Partitioner.Create(1, m).
                m_crossspectrum[0, j] = spectrumA[0] * Complex.Conjugate(spectrumB[0, j]);

                // create partitioner
                var rangePartitioner = Partitioner.Create(1, size);

                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        m_crossspectrum[i, j] = (spectrumA[i] * Complex.Conjugate(spectrumB[i, j])) * 0.5;
                    }
                });
            }
            return m_crossspectrum;
        }

        // Hermitian multiplication
        // spectrum A = vector size(m)
        // spectrum B = matrix size(m, n)
        public static Matrix<Complex> CalculateBasedOnHarmonic(Vector<Complex> harmonicspectrumA, Matrix<Complex> harmonicspectrumB)
        {
            // Uses the same column-by-column layout as the matrix Calculate, but rows start at 0
            // and row 0 is halved like the rest.
            int m = harmonicspectrumB.RowCount;
            int n = harmonicspectrumB.ColumnCount;
            var m_crossspectrum = Matrix<Complex>.Build.Dense(m, n);

            // for looping sensor * sensor
            for (int j = 0; j < n; j++)
            {
                int size = m;

                // create partitioner
                var rangePartitioner = Partitioner.Create(0, size);

                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        m_crossspectrum[i, j] = (harmonicspectrumA[i] * Complex.Conjugate(harmonicspectrumB[i, j])) * 0.5;
                    }
                });
            }
            return m_crossspectrum;
        }
        #endregion


        #region Transpose Matrix (same rank) multiplication by parallel

        // Hermitian multiplication,
        // spectrum B = matrix size(m, n)
        // spectrum A = vector size(m)
        public static Matrix<Complex> Calculate(Matrix<Complex> spectrumB, Vector<Complex>spectrumA)
        {
            // The conjugate moves to the vector, so each entry is B[i,j]*conj(A[i]). That is the
            // complex conjugate of what Calculate(A, B) yields for the same data, so every
            // imaginary part flips sign. For example, B=1+1i and A=2+1i give (1+1i)(2-1i)=3+1i at
            // row 0.
            int m = spectrumB.RowCount;
            int n = spectrumB.ColumnCount;
            var m_crossspectrum = Matrix<Complex>.Build.Dense(m, n);

            // for looping sensor * sensor
            for (int j = 0; j < n; j++)
            {
                int size = m;
                // Row 0 again stays unhalved; rows from 1 on are halved inside the parallel loop,
                // so RowCount must be at least 2.
                m_crossspectrum[0, j] = spectrumB[0, j] * Complex.Conjugate(spectrumA[0]);

                // create partitioner
                var rangePartitioner = Partitioner.Create(1, size);

                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        m_crossspectrum[i, j] = (spectrumB[i, j] * Complex.Conjugate(spectrumA[i])) * 0.5;
                    }
                });
            }
            return m_crossspectrum;
        }

        // Hermitian multiplication
        // spectrum B = matrix size(m, n)
        // spectrum A = vector size(m)
        public static Matrix<Complex> CalculateBasedOnHarmonic(Matrix<Complex> harmonicspectrumB, Vector<Complex> harmonicspectrumA)
        {
            // Mirrors the harmonic vector-by-matrix form with the conjugate on A. Every row, 0
            // included, is halved, and A must have at least RowCount elements.
            int m = harmonicspectrumB.RowCount;
            int n = harmonicspectrumB.ColumnCount;
            var m_crossspectrum = Matrix<Complex>.Build.Dense(m, n);

            // for looping sensor * sensor
            for (int j = 0; j < n; j++)
            {
                int size = m;

                // create partitioner
                var rangePartitioner = Partitioner.Create(0, size);

                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        m_crossspectrum[i, j] = (harmonicspectrumB[i, j] * Complex.Conjugate(harmonicspectrumA[i])) * 0.5;
                    }
                });
            }
            return m_crossspectrum;
        }
        #endregion


        #region AutoSpectrum Vecter/Matric multiplication in same rank by parallel

        // both spectrum A and B have the same row count
        public static Matrix<Complex>[] Calculate(Matrix<Complex> spectrumA, Matrix<Complex> spectrumB)
        {
            // The outer array has one matrix per row k of A, sized ColumnCount(A) by
            // ColumnCount(B). Entry [i, j] pairs A[k,i] with conj(B[k,j]), so each matrix is the
            // outer product of A's row k with B's conjugated row k. B needs at least as many rows
            // as A; extra rows of B are ignored.
            var m_crossspectrum = new Matrix<Complex>[spectrumA.RowCount];
            for (int i = 0; i < spectrumA.RowCount; i++)
            {
                m_crossspectrum[i] = Matrix<Complex>.Build.Dense(spectrumA.ColumnCount, spectrumB.ColumnCount);
            }

            // Each column pair gets its own parallel loop over the rows, so 3 columns in A and 4
            // in B give 12 loops run one after another.
            for (int i = 0; i < spectrumA.ColumnCount; i++)
            {
                for (int j = 0; j < spectrumB.ColumnCount; j++)
                {
                    // The range runs over the output array length, which equals A's row count. Row
                    // 0 is written just below unhalved and later rows are halved, so A needs at
                    // least two rows.
                    int size = m_crossspectrum.Length;

                    m_crossspectrum[0][i, j] = spectrumA[0, i] * Complex.Conjugate(spectrumB[0, j]);

                    // create partitioner
                    var rangePartitioner = Partitioner.Create(1, size);

                    Parallel.ForEach(rangePartitioner, (range, loopState) =>
                    {
                        for (int k = range.Item1; k < range.Item2; k++)
                        {
                            m_crossspectrum[k][i, j] = (spectrumA[k, i] * Complex.Conjugate(spectrumB[k, j])) * 0.5;
                        }
                    });
                }
            }
            return m_crossspectrum;
        }


        
        // both spectrum A and B have the same row count
        public static Matrix<Complex>[] CalculateBasedOnHarmonic(Matrix<Complex> harmonicspectrumA, Matrix<Complex> harmonicspectrumB)
        {
            // Uses the same outer-product layout as the matrix Calculate, with every row halved.
            // For example, a row [1, 1i] of A against a row [2] of B gives the 2 by 1 matrix [1;
            // 1i].
            var m_crossspectrum = new Matrix<Complex>[harmonicspectrumA.RowCount];
            for (int i = 0; i < harmonicspectrumA.RowCount; i++)
            {
                m_crossspectrum[i] = Matrix<Complex>.Build.Dense(harmonicspectrumA.ColumnCount, harmonicspectrumB.ColumnCount);
            }


            for (int i = 0; i < harmonicspectrumA.ColumnCount; i++)
            {
                for (int j = 0; j < harmonicspectrumB.ColumnCount; j++)
                {
                    int size = m_crossspectrum.Length;

                    // create partitioner
                    var rangePartitioner = Partitioner.Create(0, size);

                    Parallel.ForEach(rangePartitioner, (range, loopState) =>
                    {
                        for (int k = range.Item1; k < range.Item2; k++)
                        {
                            m_crossspectrum[k][i, j] = (harmonicspectrumA[k, i] * Complex.Conjugate(harmonicspectrumB[k, j])) * 0.5;
                        }
                    });
                }
            }
            return m_crossspectrum;
        }
        #endregion

        // making complex conjugate
        public static Vector<Complex> Conjugate(Vector<Complex> spectrum)
        {
            // Returns a new vector with each imaginary part negated and no scaling, so 3+4i
            // becomes 3-4i and the input stays as it was. An empty vector makes
            // Partitioner.Create(0, 0) throw.
            int size = spectrum.Count;
            var m_spectrum = Vector<Complex>.Build.Dense(size);

            // create partitioner
            var rangePartitioner = Partitioner.Create(0, size);

            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_spectrum[i] = Complex.Conjugate(spectrum[i]);
                }
            });
            return m_spectrum;
        }

        public static Matrix<Complex> Conjugate(Matrix<Complex> spectrum)
        {
            // Works column by column like the matrix cross-spectra, splitting the rows of each
            // column over threads; the result has the input's shape.
            int m = spectrum.RowCount;
            int n = spectrum.ColumnCount;
            var m_spectrum = Matrix<Complex>.Build.Dense(m, n);

            // for looping sensor * sensor
            for (int j = 0; j < n; j++)
            {
                int size = m;

                // create partitioner
                var rangePartitioner = Partitioner.Create(0, size);

                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        m_spectrum[i, j] = Complex.Conjugate(spectrum[i, j]);
                    }
                });
            }
            return m_spectrum;
        }


        #region Complex Vecter Cross-spectrum by parallel

        public static Complex[] Calculate(Complex[] spectrumA, Complex[] spectrumB)
        {
            // Array twin of the vector Calculate, writing straight into a Complex array. Index 0
            // keeps the full product and later indices are halved, so spectrumA needs at least two
            // elements.
            int size = spectrumA.Length;
            Complex[] m_crossspectrum = new Complex[size];
            m_crossspectrum[0] = spectrumA[0] * Complex.Conjugate(spectrumB[0]);

            // create partitioner
            var rangePartitioner = Partitioner.Create(1, size);

            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_crossspectrum[i] = (spectrumA[i] * Complex.Conjugate(spectrumB[i])) * 0.5;
                }
            });

            return m_crossspectrum;
        }


        public static Complex[] CalculateBasedOnHarmonic(Complex[] harmonicspectrumA, Complex[] harmonicspectrumB)
        {
            // Array twin of the harmonic vector form, with every index halved and no special case
            // at 0.
            int size = harmonicspectrumA.Length;

            Complex[] m_crossspectrum = new Complex[size];

            // create partitioner
            var rangePartitioner = Partitioner.Create(0, size);

            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_crossspectrum[i] = (harmonicspectrumA[i] * Complex.Conjugate(harmonicspectrumB[i])) * 0.5;
                }
            });

            return m_crossspectrum;
        }
        #endregion
         
        #region Matrix (same rank) multiplication by parallel

        // Hermitian multiplication,
        // spectrum A = vector size(m)
        // spectrum B = matrix size(m, n)
        public static Complex[,] Calculate(Complex[] spectrumA, Complex[,] spectrumB)
        {
            // Wraps the arrays in MathNet types, reuses the vector-by-matrix Calculate, and
            // returns the result as a two-dimensional array laid out [row, column] like spectrumB.
            var crossspectrum = Calculate(Vector<Complex>.Build.DenseOfArray(spectrumA), Matrix<Complex>.Build.DenseOfArray(spectrumB));
            return crossspectrum.ToArray();
        }

        // Hermitian multiplication
        // spectrum A = vector size(m)
        // spectrum B = matrix size(m, n)
        public static Complex[,] CalculateBasedOnHarmonic(Complex[] harmonicspectrumA, Complex[,] harmonicspectrumB)
        {
            // Same round trip for the harmonic form, so row 0 is halved here too.
            var crossspectrum = CalculateBasedOnHarmonic(Vector<Complex>.Build.DenseOfArray(harmonicspectrumA), Matrix<Complex>.Build.DenseOfArray(harmonicspectrumB));
            return crossspectrum.ToArray();
        }
        #endregion


        #region Transpose Matrix (same rank) multiplication by parallel

        // Hermitian multiplication,
        // spectrum B = matrix size(m, n)
        // spectrum A = vector size(m)
        public static Complex[,] Calculate(Complex[,] spectrumB, Complex[] spectrumA)
        {
            // Argument order picks the overload: passing the matrix first reaches the form that
            // conjugates the vector, so results are the conjugates of Calculate(spectrumA,
            // spectrumB).
            var crossspectrum = Calculate(Matrix<Complex>.Build.DenseOfArray(spectrumB), Vector<Complex>.Build.DenseOfArray(spectrumA));
            return crossspectrum.ToArray();
        }

        // Hermitian multiplication
        // spectrum B = matrix size(m, n)
        // spectrum A = vector size(m)
        public static Complex[,] CalculateBasedOnHarmonic(Complex[,] harmonicspectrumB, Complex[] harmonicspectrumA)
        {
            // Same round trip through the harmonic matrix-by-vector form, with every row halved.
            var crossspectrum = CalculateBasedOnHarmonic(Matrix<Complex>.Build.DenseOfArray(harmonicspectrumB), Vector<Complex>.Build.DenseOfArray(harmonicspectrumA));
            return crossspectrum.ToArray();
        }
        #endregion


        #region AutoSpectrum Vecter/Matric multiplication in same rank by parallel

        // both spectrum A and B have the same row count
        public static Complex[][,] Calculate(Complex[,] spectrumA, Complex[,] spectrumB)
        {
            // Delegates to the per-row outer-product Calculate, then turns each per-row matrix
            // into its own two-dimensional array. The outer array has one entry per row of
            // spectrumA.
            var crossspectrum = Calculate(Matrix<Complex>.Build.DenseOfArray(spectrumA), Matrix<Complex>.Build.DenseOfArray(spectrumB));


            Complex[][,] m_crossspectrum = new Complex[crossspectrum.Length][,];
            for (int i = 0; i < crossspectrum.Length; i++)
                m_crossspectrum[i] = crossspectrum[i].ToArray();

            return m_crossspectrum;
        }

        // Hermitian multiplication
        // both spectrum A and B have the same row count
        public static Complex[][,] CalculateBasedOnHarmonic(Complex[,] harmonicspectrumA, Complex[,] harmonicspectrumB)
        {
            // Same per-row conversion for the harmonic form, where row 0 is halved as well.
            var crossspectrum = CalculateBasedOnHarmonic(Matrix<Complex>.Build.DenseOfArray(harmonicspectrumA), Matrix<Complex>.Build.DenseOfArray(harmonicspectrumB));
            Complex[][,] m_crossspectrum = new Complex[crossspectrum.Length][,];
            for (int i = 0; i < crossspectrum.Length; i++)
                m_crossspectrum[i] = crossspectrum[i].ToArray();

            return m_crossspectrum;
        }
        #endregion

        // making complex conjugate
        public static Complex[] Conjugate(Complex[] spectrum)
        {
            // Array twin of the vector Conjugate; an empty array makes Partitioner.Create(0, 0)
            // throw.
            int size = spectrum.Length;
            Complex[] m_spectrum = new Complex[size];

            // create partitioner
            var rangePartitioner = Partitioner.Create(0, size);

            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_spectrum[i] = Complex.Conjugate(spectrum[i]);
                }
            });
            return m_spectrum;
        }

        public static Complex[,] Conjugate(Complex[,] spectrum)
        {
            // Goes through the MathNet matrix Conjugate, so columns are handled in turn with rows
            // split over threads, then returns a two-dimensional array of the same shape.
            var conjugated = Conjugate(Matrix<Complex>.Build.DenseOfArray(spectrum));
            return conjugated.ToArray();
        }
    }
}
