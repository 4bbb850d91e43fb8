/*
 * Turns a narrowband spectrum into a constant-percentage-band spectrum. The input is first passed
 * through SpectrumUtility.GetPSDSpectrum with a factor chosen by the window weighting. Each output
 * band then sums the converted bins that fall in that band's slice. Output entry i is band number
 * indexFirstBand + i, whose centre and width come from CPBAxis using bandWidthDesignator. The
 * vector and double[] overloads handle one spectrum; the matrix overloads treat each column as a
 * separate spectrum, and the double[,] overload routes through the Matrix<double> one.
 */
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Complex;
using MathNet.Numerics.IntegralTransforms;

namespace SignalProcessing.Library
{
    internal static class CPBSynthesis
    {
        /// <summary>
        /// Returns spectrumlength band values. For example, indexFirstBand = 10 and spectrumlength
        /// = 3 fill C[0], C[1] and C[2] from bands 10, 11 and 12. C starts at zero and each entry
        /// is written once.
        /// </summary>
        public static Vector<double> Calculate(Vector<double> Gxx, double deltaF, WeightingTypes weighting, int indexFirstBand, int bandWidthDesignator, int spectrumlength)
        {
            var C = Vector<double>.Build.Dense(spectrumlength);

            Vector<double> newSpectrum;
            // Each weighting maps to a fixed factor passed to GetPSDSpectrum. Any weighting not
            // listed falls through to the same 1.0 factor as Uniform, so an unlisted enum value
            // still produces output rather than an error.
            switch (weighting)
            {
                case WeightingTypes.Uniform:
                    newSpectrum = SpectrumUtility.GetPSDSpectrum(Gxx, deltaF, 1.0);
                    break;
                case WeightingTypes.Hanning:
                    newSpectrum = SpectrumUtility.GetPSDSpectrum(Gxx, deltaF, 1.50);
                    break;
                case WeightingTypes.KaiserBessel:
                    newSpectrum = SpectrumUtility.GetPSDSpectrum(Gxx, deltaF, 1.80);
                    break;
                case WeightingTypes.Flattop:
                    newSpectrum = SpectrumUtility.GetPSDSpectrum(Gxx, deltaF, 3.77);
                    break;
                default:
                    newSpectrum = SpectrumUtility.GetPSDSpectrum(Gxx, deltaF, 1.0);
                    break;
            }

            for (int i = 0; i < spectrumlength; i++)
            {
                var Fc = CPBAxis.ExactMidbandFrequency(indexFirstBand + i, bandWidthDesignator);
                var BW = CPBAxis.Bandwidth(indexFirstBand + i, bandWidthDesignator);

                // Sums the converted spectrum over a slice of width BW centred on Fc, using the
                // CenterWidth definition and the Sum type, giving one value per band.
                C[i] = Slice.FrequencySlice(null, newSpectrum.ToArray(), 0, deltaF, Fc, BW, SliceSupport.SliceDefinitionType.CenterWidth, SliceSupport.SliceType.Sum);
            }
            return C;
        }

        /// <summary>
        /// The output has one row per band and one column per input column. Columns are processed
        /// independently, so column j of C depends only on column j of Gxx.
        /// </summary>
        public static Matrix<double> Calculate(Matrix<double> Gxx, double deltaF, WeightingTypes weighting, int indexFirstBand, int bandWidthDesignator, int spectrumlength)
        {
            var C = Matrix<double>.Build.Dense(spectrumlength, Gxx.ColumnCount);

            Matrix<double> newSpectrum;
            switch (weighting)
            {
                case WeightingTypes.Uniform:
                    newSpectrum = SpectrumUtility.GetPSDSpectrum(Gxx, deltaF, 1.0);
                    break;
                case WeightingTypes.Hanning:
                    newSpectrum = SpectrumUtility.GetPSDSpectrum(Gxx, deltaF, 1.50);
                    break;
                case WeightingTypes.KaiserBessel:
                    newSpectrum = SpectrumUtility.GetPSDSpectrum(Gxx, deltaF, 1.80);
                    break;
                case WeightingTypes.Flattop:
                    newSpectrum = SpectrumUtility.GetPSDSpectrum(Gxx, deltaF, 3.77);
                    break;
                default:
                    newSpectrum = SpectrumUtility.GetPSDSpectrum(Gxx, deltaF, 1.0);
                    break;
            }

            // Fc and BW depend only on the band index, so every column is sliced at the same band
            // centres and widths.
            for (int j = 0; j < Gxx.ColumnCount; j++)
            {
                for (int i = 0; i < spectrumlength; i++)
                {
                    var Fc = CPBAxis.ExactMidbandFrequency(indexFirstBand + i, bandWidthDesignator);
                    var BW = CPBAxis.Bandwidth(indexFirstBand + i, bandWidthDesignator);

                    C[i, j] = Slice.FrequencySlice(null, newSpectrum.Column(j).ToArray(), 0, deltaF, Fc, BW, SliceSupport.SliceDefinitionType.CenterWidth, SliceSupport.SliceType.Sum);
                }
            }
            return C;
        }

        /// <summary>
        /// Same steps as the vector overload, but the array is first wrapped in a dense vector, so
        /// the result matches the Vector&lt;double&gt; version band for band.
        /// </summary>
        public static double[] Calculate(double[] Gxx, double deltaF, WeightingTypes weighting, int indexFirstBand, int bandWidthDesignator, int spectrumlength)
        {
            var C = new double[spectrumlength];

            Vector<double> newSpectrum;
            switch (weighting)
            {
                case WeightingTypes.Uniform:
                    newSpectrum = SpectrumUtility.GetPSDSpectrum(Vector<double>.Build.DenseOfArray(Gxx), deltaF, 1.0);
                    break;
                case WeightingTypes.Hanning:
                    newSpectrum = SpectrumUtility.GetPSDSpectrum(Vector<double>.Build.DenseOfArray(Gxx), deltaF, 1.50);
                    break;
                case WeightingTypes.KaiserBessel:
                    newSpectrum = SpectrumUtility.GetPSDSpectrum(Vector<double>.Build.DenseOfArray(Gxx), deltaF, 1.80);
                    break;
                case WeightingTypes.Flattop:
                    newSpectrum = SpectrumUtility.GetPSDSpectrum(Vector<double>.Build.DenseOfArray(Gxx), deltaF, 3.77);
                    break;
                default:
                    newSpectrum = SpectrumUtility.GetPSDSpectrum(Vector<double>.Build.DenseOfArray(Gxx), deltaF, 1.0);
                    break;
            }

            for (int i = 0; i < spectrumlength; i++)
            {
                var Fc = CPBAxis.ExactMidbandFrequency(indexFirstBand + i, bandWidthDesignator);
                var BW = CPBAxis.Bandwidth(indexFirstBand + i, bandWidthDesignator);

                C[i] = Slice.FrequencySlice(null, newSpectrum.ToArray(), 0, deltaF, Fc, BW, SliceSupport.SliceDefinitionType.CenterWidth, SliceSupport.SliceType.Sum);
            }
            return C;
        }

        /// <summary>
        /// Converts to a Matrix&lt;double&gt;, reuses the matrix overload and copies back, so rows
        /// are bands and columns are the input columns.
        /// </summary>
        public static double[,] Calculate(double[,] Gxx, double deltaF, WeightingTypes weighting, int indexFirstBand, int bandWidthDesignator, int spectrumlength)
        {
            var m_CPB = Calculate(Matrix<double>.Build.DenseOfArray(Gxx), deltaF, weighting, indexFirstBand, bandWidthDesignator, spectrumlength);
            return m_CPB.ToArray();
        }
    }
}
