/*
 * Generates mono 32-bit IEEE float WAV test signals: Gaussian noise, a fixed sine, linear or
 * logarithmic sweeps, stepped sines, and one channel copied from an existing WAV file. Each
 * generator writes through an NAudio WaveFileWriter and returns a GenResult holding the largest
 * absolute sample written. All generators except the stepped sine build the signal in fixed-size
 * blocks plus one remainder block, optionally filter each block through the Filtering class,
 * divide by Scaling and append it to the file. When an equalization file name is given, its
 * response is loaded from XML, CSV or MAT data and put into ascending frequency order. It is then
 * resampled to an even grid or, for stepped sines, sampled at each step frequency. Within a run,
 * the filter calls pass a first-block flag, and the run ends with the matching Filtering dispose
 * call after the file is closed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using NAudio.Wave;
using SignalProcessing.Library;

namespace PriraTo
{
    static class GeneratorHelper
    {
        /// <summary>
        /// Arithmetic mean of the vector: sums every element, then divides once by Count. An empty
        /// vector gives 0/0, which is NaN for doubles, rather than throwing.
        /// </summary>
        public static double LinearMean(Vector<double> Y)
        {
            double YSum = 0;
            for (int i = 0; i < Y.Count; i++)
                YSum += Y[i];
            YSum = YSum / Y.Count;
            return YSum;
        }

        /// <summary>
        /// Same mean for a plain array; for {1, 2, 6} the sum 9 divided by 3 gives 3.
        /// </summary>
        public static double LinearMean(double[] Y)
        {
            double YSum = 0;
            for (int i = 0; i < Y.Length; i++)
                YSum += Y[i];
            YSum = YSum / Y.Length;
            return YSum;
        }

        /// <summary>
        /// Root mean square: squares each element into a new vector YE, averages it with LinearMean
        /// and takes the square root. For {3, 4} the squares 9 and 16 average to 12.5, giving about
        /// 3.536. An empty input yields NaN through LinearMean.
        /// </summary>
        public static double RMS(Vector<double> Y)
        {
            double YRMS;
            // YE is a fresh dense vector of the same length, so the input vector is left
            // unchanged.
            Vector<double> YE = Vector<double>.Build.Dense(Y.Count);
            for (int i = 0; i < Y.Count; i++)
                YE[i] = Y[i] * Y[i];
            YRMS = Math.Sqrt(LinearMean(YE));
            return YRMS;
        }
        /// <summary>
        /// Array version of RMS with the same steps; the squares also go to a separate vector, so
        /// the array is not modified.
        /// </summary>
        public static double RMS(double[] Y)
        {
            double YRMS;
            Vector<double> YE = Vector<double>.Build.Dense(Y.Length);
            for (int i = 0; i < Y.Length; i++)
                YE[i] = Y[i] * Y[i];
            YRMS = Math.Sqrt(LinearMean(YE));
            return YRMS;
        }

        /// <summary>
        /// Largest absolute value in the vector, starting from 0, so an empty vector returns 0 and
        /// {-3, 2} returns 3.
        /// </summary>
        public static double PeakValue(Vector<double> Y)
        {
            double YPeak = 0;
            for (int i = 0; i < Y.Count; i++)
            {
                if (Math.Abs(Y[i]) >= YPeak)
                    YPeak = Math.Abs(Y[i]);
            }
            return YPeak;
        }
        /// <summary>
        /// Array form of the same peak search.
        /// </summary>
        public static double PeakValue(double[] Y)
        {
            double YPeak = 0;
            for (int i = 0; i < Y.Length; i++)
            {
                if (Math.Abs(Y[i]) >= YPeak)
                    YPeak = Math.Abs(Y[i]);
            }
            return YPeak;
        }

        /// <summary>
        /// Float overload for vectors of single-precision samples; same search, and 0 for an empty
        /// vector.
        /// </summary>
        public static float PeakValue(Vector<float> Y)
        {
            float YPeak = 0;
            for (int i = 0; i < Y.Count; i++)
            {
                if (Math.Abs(Y[i]) >= YPeak)
                    YPeak = Math.Abs(Y[i]);
            }
            return YPeak;
        }
        /// <summary>
        /// Float array overload; the generators feed it the scaled blocks they write, and compare
        /// the running maximum with 1, the full-scale range of IEEE float samples.
        /// </summary>
        public static float PeakValue(float[] Y)
        {
            float YPeak = 0;
            for (int i = 0; i < Y.Length; i++)
            {
                if (Math.Abs(Y[i]) >= YPeak)
                    YPeak = Math.Abs(Y[i]);
            }
            return YPeak;
        }

        /// <summary>
        /// Straight-line blend of y1 and y2: mu = 0 returns y1, mu = 1 returns y2, and mu = 0.25
        /// between 0 and 1 returns 0.25. The fades call it with (0, 1) to ramp up and (1, 0) to
        /// ramp down.
        /// </summary>
        public static double LinearInterpolate(double y1, double y2, double mu)
        {
            return (y1 * (1 - mu) + y2 * mu);
        }

        /// <summary>
        /// Blends y1 and y2 with a half-cosine weight, so the curve is flat at both ends instead of
        /// starting with a corner.
        /// </summary>
        public static double CosineInterpolate(double y1, double y2, double mu)
        {
            double mu2;
            // mu2 maps mu in [0, 1] onto an S curve: mu = 0 gives 0, mu = 0.5 gives (1 -
            // cos(pi/2))/2 = 0.5, mu = 1 gives 1.
            mu2 = (1 - Math.Cos(mu * Math.PI)) / 2;
            return (y1 * (1 - mu2) + y2 * mu2);
        }

        /// <summary>
        /// Cubic through four evenly spaced points, evaluated between y1 (mu = 0) and y2 (mu = 1);
        /// y0 and y3 only shape the slopes at those ends.
        /// </summary>
        public static double CubicInterpolate(double y0, double y1, double y2, double y3, double mu)
        {
            double a0, a1, a2, a3;
            double mu2 = mu * mu;

            // With the fade-in inputs (0, 0, 1, 1) the coefficients become a0 = -1, a1 = 1.5, a2 =
            // 0.5, a3 = 0, so the gain is -mu^3 + 1.5 mu^2 + 0.5 mu, which gives 0.5 at mu = 0.5
            // and 1 at mu = 1.
            a0 = -0.5 * y0 + 1.5 * y1 - 1.5 * y2 + 0.5 * y3;
            a1 = y0 - 2.5 * y1 + 2 * y2 - 0.5 * y3;
            a2 = -0.5 * y0 + 0.5 * y2;
            a3 = y1;

            return (a0 * mu * mu2 + a1 * mu2 + a2 * mu + a3);
        }

        /// <summary>
        /// Hermite cubic between y1 and y2 whose end tangents m0 and m1 come from the neighbouring
        /// differences, weighted by tension and bias.
        /// </summary>
        public static double HermiteInterpolate(double y0, double y1, double y2, double y3, double mu, double tension, double bias)
        {
            double m0, m1;
            double mu2 = mu * mu;
            double mu3 = mu2 * mu;

            // Each tangent blends the incoming and outgoing difference: bias shifts weight between
            // them, and (1 - tension) scales both. The fades pass tension -0.5 and bias 0, so with
            // (0, 0, 1, 1) both tangents are 1.5/2 = 0.75.
            m0 = ((y1 - y0) * (1 + bias) * (1 - tension)) / 2;
            m0 += ((y2 - y1) * (1 - bias) * (1 - tension)) / 2;

            m1 = ((y2 - y1) * (1 + bias) * (1 - tension)) / 2;
            m1 += ((y3 - y2) * (1 - bias) * (1 - tension)) / 2;

            // a0..a3 are the Hermite basis polynomials; a0 and a3 weight the end values and a1 and
            // a2 the tangents. For the fade-in case the sum reduces to -0.5 mu^3 + 0.75 mu^2 +
            // 0.75 mu, which reaches 0.5 at mu = 0.5 and 1 at mu = 1.
            double a0 = 2 * mu3 - 3 * mu2 + 1;
            double a1 = mu3 - 2 * mu2 + mu;
            double a2 = mu3 - mu2;
            double a3 = -2 * mu3 + 3 * mu2;

            return (a0 * y1 + a1 * m0 + a2 * m1 + a3 * y2);
        }

        /// <summary>
        /// Writes Gaussian noise lasting Duration plus settlingTime to filename, block by block.
        /// Each block is drawn from a normal distribution, optionally shaped by the Slope == 6
        /// recursion, optionally band-pass filtered and equalized. It is then rescaled so that its
        /// own RMS equals randomSettings.Level before division by Scaling.
        /// </summary>
        public static GenResult CreateRandomSignal (double Scaling, double settlingTime, RandomSettings randomSettings, 
                                                    EqualizationSettings equalizationSettings, string path, string eqFile, string filename, bool filtering, int FilterOrder = 8192, int sampleRate = 96000)
        {

            float peakLevel = 0;
            // 4096 is the default block length; the branches below enlarge it when the filter
            // lengths would not fit in it.
            int BlockSize = 4096;

            if (filtering)
            {
                if (eqFile != "")
                {
                    // With the default FilterOrder of 8192 the test value is 4096 - 4096 -
                    // (FilterLength - 1)/2, which is never positive, so the block becomes twice
                    // the larger filter length; with FilterLength 4097 that is max(8192, 4096) * 2
                    // = 16384.
                    if ((BlockSize - FilterOrder / 2 - (equalizationSettings.FilterLength - 1) / 2) <= 0)
                    {
                        BlockSize = Math.Max(FilterOrder, equalizationSettings.FilterLength - 1) * 2;
                    }
                }
                else
                {
                    // Band-pass only: 4096 - FilterOrder/2 is zero or less for FilterOrder 8192 or
                    // more, giving a block of 2 * FilterOrder, which is 16384 with the default.
                    if ((BlockSize - FilterOrder / 2) <= 0)
                    {
                        BlockSize = FilterOrder * 2;
                    }
                }
            }
            else
            {
                if (eqFile != "")
                {
                    // Equalization only: the block is set to twice the equalization filter length
                    // minus one, with no size test. FilterLength 4097 gives 8192.
                    BlockSize = (equalizationSettings.FilterLength - 1) * 2;
                }
            }

            // Output is single-channel IEEE float at sampleRate; the writer is created before the
            // equalization file is read, so each early return below closes it first.
            WaveFormat waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1);
            WaveFileWriter writer = new WaveFileWriter(filename, waveFormat);
            // The total length covers settling time and duration together, rounded to whole
            // samples. For example, 10 s plus 0 s at 96000 Hz is 960000 samples, which with a
            // 16384 block is 58 full blocks and a 9728-sample remainder.
            int numberOfSample = Convert.ToInt32((randomSettings.Duration + settlingTime) * sampleRate);
            int numberOfBlock = numberOfSample / BlockSize;
            int remainingBlockSize = numberOfSample % BlockSize;

            // Mean 0 and standard deviation Level; the per-block rescale below sets the final RMS,
            // so this only sets the raw scale before shaping and filtering.
            Normal normDist = new Normal(0, randomSettings.Level);
            Vector<double> sig;


            Vector<double> combinedSignalDouble = null;

            // data stays null when no equalization file is named, and every later use of it sits
            // behind the same eqFile test.
            FRFData data = null;

            // Equalization data is loaded only when a file name is given. The format is chosen
            // from the file extension, and each branch leaves the response in data.
            if (eqFile != "")
            {
                if (File.Exists(path + "\\" + eqFile))
                {
                    if (eqFile.EndsWith(".xml"))
                    {
                        // XML files are read straight into FRFData by XmlSerializer.
                        XmlSerializer serializer = new XmlSerializer(typeof(FRFData));
                        using (StreamReader reader = new StreamReader(path + "\\" + eqFile))
                        {
                            data = serializer.Deserialize(reader) as FRFData;
                        }
                    }

                    // CSV files are read twice: the first pass counts lines to size the arrays,
                    // the second reads the values.
                    if (eqFile.EndsWith(".csv"))
                    {
                        TextReader reader;
                        try
                        {
                            reader = new StreamReader(path + "\\" + eqFile);
                        }
                        catch (IOException exc)
                        {
                            // If the file cannot be opened, the already created WAV writer is
                            // closed and the exception message is returned in the GenResult.
                            writer.Close();
                            writer.Dispose();
                            return new GenResult(exc.Message, peakLevel, false, true);
                        }
                        int count = 0;
                        string str;
                        // Counts every line, header lines included.
                        while ((str = reader.ReadLine()) != null)
                        {
                            count++;
                        }
                        reader.Close();
                        reader = null;

                        reader = new StreamReader(path + "\\" + eqFile);
                        // The second comma-separated field of the first line goes to FRFData
                        // together with count - 5 rows, since five header lines precede the data;
                        // a 105-line file yields 100 rows.
                        data = new FRFData(reader.ReadLine().Split(',')[1], count - 5);
                        // Skips the four remaining header lines so the loop below starts at the
                        // first data row.
                        for (int i = 1; i <= 4; i++)
                        {
                            reader.ReadLine();
                        }
                        int j = 0;
                        while ((str = reader.ReadLine()) != null)
                        {
                            string[] sText = str.Split(',');
                            // Each row is frequency, real, imaginary. These parses use the
                            // invariant culture with thousands separators allowed, so the decimal
                            // separator is '.'. A field that fails to parse leaves 0 in its slot.
                            Double.TryParse(sText[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out data.Frequencies[j]);
                            Double.TryParse(sText[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out data.Real[j]);
                            Double.TryParse(sText[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out data.Imaginary[j]);
                            j++;
                        }
                        reader.Close();
                        reader = null;
                    }

                    // MAT files supply three named arrays, frequency, real and imag, and Size is
                    // set from the frequency count.
                    if (eqFile.EndsWith(".mat"))
                    {
                        data = new FRFData();
                        data.Frequencies = Import.MatlabBinaryArray("frequency", path + "\\" + eqFile).ToArray();
                        data.Real = Import.MatlabBinaryArray("real", path + "\\" + eqFile).ToArray();
                        data.Imaginary = Import.MatlabBinaryArray("imag", path + "\\" + eqFile).ToArray();
                        data.Size = data.Frequencies.Length;
                    }

                    // Descending data, detected from the first two frequencies only, is reversed
                    // so later steps can work with ascending frequency.
                    if (data.Frequencies[1] - data.Frequencies[0] < 0)
                    {
                        // Reverse().ToArray() builds new arrays, and all three are reversed
                        // together so each frequency keeps its own real and imaginary value.
                        data.Frequencies = data.Frequencies.Reverse().ToArray();
                        data.Real = data.Real.Reverse().ToArray();
                        data.Imaginary = data.Imaginary.Reverse().ToArray();
                    }

                    // Spacing is judged by comparing the first and last frequency steps. If they
                    // differ, the response is resampled onto an even grid that starts at the first
                    // frequency and uses the first step as its spacing.
                    if (data.Frequencies[1] - data.Frequencies[0] != data.Frequencies[data.Frequencies.Length - 1] - data.Frequencies[data.Frequencies.Length - 2])
                    {
                        double deltaF = data.Frequencies[1] - data.Frequencies[0];
                        double totalF = data.Frequencies[data.Frequencies.Length - 1] - data.Frequencies[0];
                        // Frequencies 10, 20, 40 give deltaF 10, totalF 30 and newLength 4, so the
                        // grid is 10, 20, 30, 40; the cast drops any fractional step count.
                        int newLength = (int)(totalF / deltaF) + 1;

                        double[] newFrequencies = new double[newLength];
                        double[] newH1Real = new double[newLength];
                        double[] newH1Imaginary = new double[newLength];

                        for (int i = 0; i < newLength; i++)
                        {
                            newFrequencies[i] = data.Frequencies[0] + i * deltaF;
                        }

                        // Real and imaginary parts are interpolated separately from the old points
                        // onto newFrequencies, filling the two new arrays.
                        FIRFilterDesign.LinearInterpolation(data.Frequencies, data.Real, newFrequencies, newH1Real, newLength, 0);
                        FIRFilterDesign.LinearInterpolation(data.Frequencies, data.Imaginary, newFrequencies, newH1Imaginary, newLength, 0);

                        data.Frequencies = newFrequencies;
                        data.Real = newH1Real;
                        data.Imaginary = newH1Imaginary;

                        // data is rebuilt from the resampled arrays, keeping its Name.
                        data = new FRFData(data.Name, newFrequencies, newH1Real, newH1Imaginary);
                    }
                }
                else
                {
                    // A named but missing equalization file closes the writer and returns with no
                    // message and the last GenResult argument false.
                    writer.Close();
                    writer.Dispose();
                    return new GenResult("", peakLevel, true, false);
                }
            }

            // Main loop: one full block per pass. i == 0 marks the first block handed to each
            // filter.
            for (int i = 0; i < numberOfBlock; i++)
            {
                sig = Vector<double>.Build.Dense(BlockSize);
                for (int j = 0; j < BlockSize; j++)
                {
                    // Each sample is an independent draw from normDist.
                    sig[j] = normDist.Sample();
                }

                // Slope 6 shapes the white samples with six one-pole recursions held in
                // A[0]..A[5], a one-sample delayed term in A[6] and a direct term, and divides the
                // sum by 5. A is reallocated for every block, so the recursion restarts from zero
                // state at each block boundary.
                if (randomSettings.Slope == 6)
                {
                    double[] A = new double[7];
                    for (int j = 0; j < sig.Count; j++)
                    {
                        double white = sig[j];
                        A[0] = 0.99886 * A[0] + white * 0.0555179;
                        A[1] = 0.99332 * A[1] + white * 0.0750759;
                        A[2] = 0.96900 * A[2] + white * 0.1538520;
                        A[3] = 0.86650 * A[3] + white * 0.3104856;
                        A[4] = 0.55000 * A[4] + white * 0.5329522;
                        A[5] = -0.7616 * A[5] - white * 0.0168980;
                        // A[6] is added before it is updated, so it carries the previous sample's
                        // contribution.
                        sig[j] = A[0] + A[1] + A[2] + A[3] + A[4] + A[5] + A[6] + white * 0.5362;
                        A[6] = white * 0.115926;
                        sig[j] = sig[j] / 5.0f;
                    }
                }

                Vector<double> freqBlock;
                if (filtering)
                {
                    // Cutoffs are passed as fractions of the sample rate: 20 Hz and 20000 Hz at
                    // 96000 Hz become about 0.000208 and 0.2083.
                    double N3 = randomSettings.HiPassFrequency / sampleRate;
                    double N4 = randomSettings.LoPassFrequency / sampleRate;
                    // The second argument is true only for the first full block. The remainder
                    // block passes false, and DisposeFIRBandPassFilter is called once the file is
                    // closed.
                    freqBlock = Filtering.FIRBandPassFilter(sig, i == 0, N3, N4, FilterOrder);
                }
                else
                {
                    // Without band-pass filtering the block is copied, so freqBlock and sig are
                    // separate vectors.
                    freqBlock = sig.Clone();
                }

                if (eqFile != "")
                {
                    // The equalization filter receives the response vector, the grid spacing taken
                    // from the first two frequencies, the sample rate and FilterLength - 1. It
                    // gets the same first-block flag as the band-pass filter.
                    combinedSignalDouble = Filtering.FIRCustomFilter(freqBlock, i == 0, data.ToVector(), data.Frequencies[1] - data.Frequencies[0], sampleRate, equalizationSettings.FilterLength - 1, -1);
                }
                else
                {
                    combinedSignalDouble = freqBlock.Clone();
                }

                // Every block is rescaled to RMS Level on its own, after all filtering, so
                // filtering changes the spectrum but not the block level: a block with RMS 0.5 and
                // Level 2 is multiplied by 4.
                double newLevel = randomSettings.Level / RMS(combinedSignalDouble);
                combinedSignalDouble = combinedSignalDouble.Multiply(newLevel);

                // The float array is what the writer receives and what peakLevel is measured on.
                float[] combinedSignal = new float[combinedSignalDouble.Count];
                for (int j = 0; j < combinedSignalDouble.Count; j++)
                {
                    // Dividing by Scaling converts to file units, then each sample is narrowed to
                    // float for the writer.
                    combinedSignal[j] = (float)(combinedSignalDouble[j] / Scaling);
                }

                // peakLevel keeps the largest absolute written sample across all blocks.
                peakLevel = Math.Max(peakLevel, PeakValue(combinedSignal));
                writer.WriteSamples(combinedSignal, 0, combinedSignal.Length);
            }
            // The remainder block, numberOfSample % BlockSize samples long, repeats the same
            // steps; when remainingBlockSize is zero the noise vector is empty.
            sig = Vector<double>.Build.Dense(remainingBlockSize);
            for (int i = 0; i < remainingBlockSize; i++)
            {
                sig[i] = normDist.Sample();
            }

            // Same recursion as in the loop, again starting from zeroed state.
            if (randomSettings.Slope == 6)
            {
                double[] A = new double[7];
                for (int j = 0; j < sig.Count; j++)
                {
                    double white = sig[j];
                    A[0] = 0.99886 * A[0] + white * 0.0555179;
                    A[1] = 0.99332 * A[1] + white * 0.0750759;
                    A[2] = 0.96900 * A[2] + white * 0.1538520;
                    A[3] = 0.86650 * A[3] + white * 0.3104856;
                    A[4] = 0.55000 * A[4] + white * 0.5329522;
                    A[5] = -0.7616 * A[5] - white * 0.0168980;
                    sig[j] = A[0] + A[1] + A[2] + A[3] + A[4] + A[5] + A[6] + white * 0.5362;
                    A[6] = white * 0.115926;
                    sig[j] = sig[j] / 5.0f;
                }
            }

            Vector<double> remainingBlock;
            if (filtering)
            {
                double N3 = randomSettings.HiPassFrequency / sampleRate;
                double N4 = randomSettings.LoPassFrequency / sampleRate;
                // The remainder passes false as the first-block flag.
                remainingBlock = Filtering.FIRBandPassFilter(sig, false, N3, N4, FilterOrder);
            }
            else
            {
                remainingBlock = sig.Clone();
            }

            if (eqFile != "")
            {
                // The equalization filter likewise gets false for the remainder.
                combinedSignalDouble = Filtering.FIRCustomFilter(remainingBlock, false, data.ToVector(), data.Frequencies[1] - data.Frequencies[0], sampleRate, equalizationSettings.FilterLength - 1, -1);
            }
            else
            {
                combinedSignalDouble = remainingBlock.Clone();
            }

            // Scaled to Level on its own RMS like the full blocks; for an empty combined vector
            // RMS is NaN, but the multiply then touches no samples.
            double _newLevel = randomSettings.Level / RMS(combinedSignalDouble);
            combinedSignalDouble = combinedSignalDouble.Multiply(_newLevel);

            float[] _combinedSignal = new float[combinedSignalDouble.Count];
            for (int i = 0; i < combinedSignalDouble.Count; i++)
            {
                _combinedSignal[i] = (float)(combinedSignalDouble[i] / Scaling);
            }

            peakLevel = Math.Max(peakLevel, PeakValue(_combinedSignal));
            writer.WriteSamples(_combinedSignal, 0, _combinedSignal.Length);


            // The writer is closed before the filters are released.
            writer.Close();
            writer.Dispose();

            // Only the filters used in this run are released: the band-pass filter when filtering
            // was on, and the custom filter when an equalization file was named.
            if (filtering)
                Filtering.DisposeFIRBandPassFilter();

            if (eqFile != "")
                Filtering.DisposeFIRCustomFilter();

            // The third GenResult argument is true when the peak stays at or below 1. For example,
            // Scaling 2 and a peak of 2.4 before division gives 1.2 and false.
            if (peakLevel <= 1f)
            {
                return new GenResult("", peakLevel, true, true);
            }
            else
            {
                return new GenResult("", peakLevel, false, true);
            }
        }

        /// <summary>
        /// Writes a constant-frequency sine of Duration seconds, in blocks sized as in the noise
        /// generator's equalization-only case. Samples come from the absolute sample index, so the
        /// phase runs on across block boundaries. Unlike the noise generator, there is no band-pass
        /// stage and no per-block rescale.
        /// </summary>
        public static GenResult CreateFixedSineSignal(double Scaling, FixedSineSettings fixedSineSettings, EqualizationSettings equalizationSettings, string path, string eqFile, string filename, int sampleRate = 96000)
        {
            float peakLevel = 0;
            int BlockSize = 4096;

            if (eqFile != "")
            {
                // With equalization the block is twice FilterLength - 1, otherwise 4096.
                BlockSize = (equalizationSettings.FilterLength - 1) * 2;
            }

            // Same output format as the noise generator.
            WaveFormat waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1);
            WaveFileWriter writer = new WaveFileWriter(filename, waveFormat);
            // No settling time is added here: the file is Duration seconds rounded to whole
            // samples.
            int numberOfSample = Convert.ToInt32(fixedSineSettings.Duration * sampleRate);
            int numberOfBlock = numberOfSample / BlockSize;
            // For example, 2 s at 96000 Hz with the 4096 block gives 46 full blocks and 3584
            // remaining samples.
            int remainingBlockSize = numberOfSample % BlockSize;

            Vector<double> sig;


            Vector<double> combinedSignalDouble = null;

            FRFData data = null;

            // Equalization loading follows the same steps as in CreateRandomSignal, closing the
            // writer on each early return.
            if (eqFile != "")
            {
                if (File.Exists(path + "\\" + eqFile))
                {
                    if (eqFile.EndsWith(".xml"))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(FRFData));
                        using (StreamReader reader = new StreamReader(path + "\\" + eqFile))
                        {
                            data = serializer.Deserialize(reader) as FRFData;
                        }
                    }

                    if (eqFile.EndsWith(".csv"))
                    {
                        TextReader reader;
                        try
                        {
                            reader = new StreamReader(path + "\\" + eqFile);
                        }
                        catch (IOException exc)
                        {
                            writer.Close();
                            writer.Dispose();
                            return new GenResult(exc.Message, peakLevel, false, true);
                        }
                        int count = 0;
                        string str;
                        while ((str = reader.ReadLine()) != null)
                        {
                            count++;
                        }
                        reader.Close();
                        reader = null;

                        reader = new StreamReader(path + "\\" + eqFile);
                        // Same five-line header layout: the first line feeds FRFData and four more
                        // are skipped.
                        data = new FRFData(reader.ReadLine().Split(',')[1], count - 5);
                        for (int i = 1; i <= 4; i++)
                        {
                            reader.ReadLine();
                        }
                        int j = 0;
                        while ((str = reader.ReadLine()) != null)
                        {
                            string[] sText = str.Split(',');
                            // These parses use the current culture, unlike CreateRandomSignal's
                            // invariant-culture parsing, so the CSV decimal separator must match
                            // the machine's settings.
                            Double.TryParse(sText[0], out data.Frequencies[j]);
                            Double.TryParse(sText[1], out data.Real[j]);
                            Double.TryParse(sText[2], out data.Imaginary[j]);
                            j++;
                        }
                        reader.Close();
                        reader = null;
                    }

                    if (eqFile.EndsWith(".mat"))
                    {
                        data = new FRFData();
                        data.Frequencies = Import.MatlabBinaryArray("frequency", path + "\\" + eqFile).ToArray();
                        data.Real = Import.MatlabBinaryArray("real", path + "\\" + eqFile).ToArray();
                        data.Imaginary = Import.MatlabBinaryArray("imag", path + "\\" + eqFile).ToArray();
                        data.Size = data.Frequencies.Length;
                    }

                    // Frequencies are put in ascending order before the spacing check.
                    if (data.Frequencies[1] - data.Frequencies[0] < 0)
                    {
                        data.Frequencies = data.Frequencies.Reverse().ToArray();
                        data.Real = data.Real.Reverse().ToArray();
                        data.Imaginary = data.Imaginary.Reverse().ToArray();
                    }

                    // Uneven spacing triggers the same resampling onto a grid with the first step
                    // as spacing.
                    if (data.Frequencies[1] - data.Frequencies[0] != data.Frequencies[data.Frequencies.Length - 1] - data.Frequencies[data.Frequencies.Length - 2])
                    {
                        double deltaF = data.Frequencies[1] - data.Frequencies[0];
                        double totalF = data.Frequencies[data.Frequencies.Length - 1] - data.Frequencies[0];
                        int newLength = (int)(totalF / deltaF) + 1;

                        double[] newFrequencies = new double[newLength];
                        double[] newH1Real = new double[newLength];
                        double[] newH1Imaginary = new double[newLength];

                        for (int i = 0; i < newLength; i++)
                        {
                            newFrequencies[i] = data.Frequencies[0] + i * deltaF;
                        }

                        FIRFilterDesign.LinearInterpolation(data.Frequencies, data.Real, newFrequencies, newH1Real, newLength, 0);
                        FIRFilterDesign.LinearInterpolation(data.Frequencies, data.Imaginary, newFrequencies, newH1Imaginary, newLength, 0);

                        data.Frequencies = newFrequencies;
                        data.Real = newH1Real;
                        data.Imaginary = newH1Imaginary;

                        data = new FRFData(data.Name, newFrequencies, newH1Real, newH1Imaginary);
                    }
                }
                else
                {
                    writer.Close();
                    writer.Dispose();
                    return new GenResult("", peakLevel, true, false);
                }
            }

            for (int i = 0; i < numberOfBlock; i++)
            {
                sig = Vector<double>.Build.Dense(BlockSize);
                for (int j = 0; j < BlockSize; j++)
                {
                    // Level is treated as RMS: the sqrt(2) factor gives the peak amplitude, so
                    // Level 1 yields peaks of about 1.414 and, with Scaling 1, a peak flag of
                    // false. j + i * BlockSize is the sample's absolute position, which keeps the
                    // phase continuous between blocks.
                    sig[j] = Math.Sqrt(2) * fixedSineSettings.Level * Math.Sin(2 * Math.PI * fixedSineSettings.Frequency * (j + i * BlockSize) / (double)sampleRate);
                }

                if (eqFile != "")
                {
                    // The first-block flag is true only for i == 0. The output is not
                    // renormalized, so the equalization gain shows directly in the written level.
                    combinedSignalDouble = Filtering.FIRCustomFilter(sig, i == 0, data.ToVector(), data.Frequencies[1] - data.Frequencies[0], sampleRate, equalizationSettings.FilterLength - 1, -1);
                }
                else
                {
                    // Without equalization the raw sine is copied and written after scaling.
                    combinedSignalDouble = sig.Clone();
                }

                float[] combinedSignal = new float[combinedSignalDouble.Count];
                for (int j = 0; j < combinedSignalDouble.Count; j++)
                {
                    combinedSignal[j] = (float)(combinedSignalDouble[j] / Scaling);
                }

                peakLevel = Math.Max(peakLevel, PeakValue(combinedSignal));
                writer.WriteSamples(combinedSignal, 0, combinedSignal.Length);
            }
            sig = Vector<double>.Build.Dense(remainingBlockSize);
            for (int j = 0; j < remainingBlockSize; j++)
            {
                // The remainder continues from absolute sample numberOfBlock * BlockSize.
                sig[j] = Math.Sqrt(2) * fixedSineSettings.Level * Math.Sin(2 * Math.PI * fixedSineSettings.Frequency * (j + numberOfBlock * BlockSize) / (double)sampleRate);
            }

            if (eqFile != "")
            {
                // The remainder passes false to the equalization filter.
                combinedSignalDouble = Filtering.FIRCustomFilter(sig, false, data.ToVector(), data.Frequencies[1] - data.Frequencies[0], sampleRate, equalizationSettings.FilterLength - 1, -1);
            }
            else
            {
                combinedSignalDouble = sig.Clone();
            }

            float[] _combinedSignal = new float[combinedSignalDouble.Count];
            for (int j = 0; j < combinedSignalDouble.Count; j++)
            {
                _combinedSignal[j] = (float)(combinedSignalDouble[j] / Scaling);
            }

            peakLevel = Math.Max(peakLevel, PeakValue(_combinedSignal));
            writer.WriteSamples(_combinedSignal, 0, _combinedSignal.Length);

            writer.Close();
            writer.Dispose();

            // Only the custom filter needs releasing, since no band-pass filter was used.
            if (eqFile != "")
                Filtering.DisposeFIRCustomFilter();

            if (peakLevel <= 1f)
            {
                return new GenResult("", peakLevel, true, true);
            }
            else
            {
                return new GenResult("", peakLevel, false, true);
            }
        }

        /// <summary>
        /// Writes a sine sweep from StartFrequency to EndFrequency over SweepTime. It can be
        /// preceded by a settling segment at the start frequency and repeated Repetitions extra
        /// times, with Silence seconds of zeros between runs. Fade-in and fade-out gains come from
        /// the interpolation helpers chosen by FadeMode.
        /// </summary>
        public static GenResult CreateSweepSineSignal(double Scaling, double settlingTime, SweepSineSettings sweepSineSettings, EqualizationSettings equalizationSettings, string path, string eqFile, string filename, int sampleRate = 96000)
        {
            float peakLevel = 0;
            int BlockSize = 4096;

            if (eqFile != "")
            {
                // Block size follows the equalization filter length as in the other generators.
                BlockSize = (equalizationSettings.FilterLength - 1) * 2;
            }

            WaveFormat waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1);
            WaveFileWriter writer = new WaveFileWriter(filename, waveFormat);
            // Each sweep run is SweepTime seconds; settling and silence are written separately and
            // are not counted in numberOfSample.
            int numberOfSample = Convert.ToInt32(sweepSineSettings.SweepTime * sampleRate);
            int numberOfBlock = numberOfSample / BlockSize;
            // These block counts are reused for every repetition.
            int remainingBlockSize = numberOfSample % BlockSize;


            // slope is recomputed for every sample from the settings, and its unit differs by
            // sweep mode.
            double slope;

            Vector<double> sig;
            float[] combinedSignal;

            Vector<double> combinedSignalDouble = null;

            FRFData data = null;

            // Equalization loading again follows the shared steps, with the writer closed on each
            // early return.
            if (eqFile != "")
            {
                if (File.Exists(path + "\\" + eqFile))
                {
                    if (eqFile.EndsWith(".xml"))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(FRFData));
                        using (StreamReader reader = new StreamReader(path + "\\" + eqFile))
                        {
                            data = serializer.Deserialize(reader) as FRFData;
                        }
                    }

                    if (eqFile.EndsWith(".csv"))
                    {
                        TextReader reader;
                        try
                        {
                            reader = new StreamReader(path + "\\" + eqFile);
                        }
                        catch (IOException exc)
                        {
                            writer.Close();
                            writer.Dispose();
                            return new GenResult(exc.Message, peakLevel, false, true);
                        }
                        int count = 0;
                        string str;
                        while ((str = reader.ReadLine()) != null)
                        {
                            count++;
                        }
                        reader.Close();
                        reader = null;

                        reader = new StreamReader(path + "\\" + eqFile);
                        data = new FRFData(reader.ReadLine().Split(',')[1], count - 5);
                        for (int i = 1; i <= 4; i++)
                        {
                            reader.ReadLine();
                        }
                        int j = 0;
                        while ((str = reader.ReadLine()) != null)
                        {
                            string[] sText = str.Split(',');
                            Double.TryParse(sText[0], out data.Frequencies[j]);
                            Double.TryParse(sText[1], out data.Real[j]);
                            Double.TryParse(sText[2], out data.Imaginary[j]);
                            j++;
                        }
                        reader.Close();
                        reader = null;
                    }

                    if (eqFile.EndsWith(".mat"))
                    {
                        data = new FRFData();
                        data.Frequencies = Import.MatlabBinaryArray("frequency", path + "\\" + eqFile).ToArray();
                        data.Real = Import.MatlabBinaryArray("real", path + "\\" + eqFile).ToArray();
                        data.Imaginary = Import.MatlabBinaryArray("imag", path + "\\" + eqFile).ToArray();
                        data.Size = data.Frequencies.Length;
                    }

                    // Descending responses are reversed to ascending order.
                    if (data.Frequencies[1] - data.Frequencies[0] < 0)
                    {
                        data.Frequencies = data.Frequencies.Reverse().ToArray();
                        data.Real = data.Real.Reverse().ToArray();
                        data.Imaginary = data.Imaginary.Reverse().ToArray();
                    }

                    // Uneven spacing is resampled onto an even grid as in the other generators.
                    if (data.Frequencies[1] - data.Frequencies[0] != data.Frequencies[data.Frequencies.Length - 1] - data.Frequencies[data.Frequencies.Length - 2])
                    {
                        double deltaF = data.Frequencies[1] - data.Frequencies[0];
                        double totalF = data.Frequencies[data.Frequencies.Length - 1] - data.Frequencies[0];
                        int newLength = (int)(totalF / deltaF) + 1;

                        double[] newFrequencies = new double[newLength];
                        double[] newH1Real = new double[newLength];
                        double[] newH1Imaginary = new double[newLength];

                        for (int i = 0; i < newLength; i++)
                        {
                            newFrequencies[i] = data.Frequencies[0] + i * deltaF;
                        }

                        FIRFilterDesign.LinearInterpolation(data.Frequencies, data.Real, newFrequencies, newH1Real, newLength, 0);
                        FIRFilterDesign.LinearInterpolation(data.Frequencies, data.Imaginary, newFrequencies, newH1Imaginary, newLength, 0);

                        data.Frequencies = newFrequencies;
                        data.Real = newH1Real;
                        data.Imaginary = newH1Imaginary;

                        data = new FRFData(data.Name, newFrequencies, newH1Real, newH1Imaginary);
                    }
                }
                else
                {
                    writer.Close();
                    writer.Dispose();
                    return new GenResult("", peakLevel, true, false);
                }
            }

            // Settling segment: settlingTime seconds of sine at the start frequency, played
            // backwards and negated so that it ends at zero while rising. That is where the
            // sweep's own sin(0) begins.
            if (settlingTime != 0)
            {
                // Settling length is rounded to whole samples: 0.5 s at 96000 Hz is 48000.
                int settlingSampleLength = Convert.ToInt32(settlingTime * sampleRate);
                Vector<double> settling = Vector<double>.Build.Dense(settlingSampleLength);

                for (int j = 0; j < settlingSampleLength; j++)
                {
                    settling[j] = Math.Sqrt(2) * sweepSineSettings.Level * Math.Sin(2 * Math.PI * sweepSineSettings.StartFrequency * j / (double)sampleRate);
                }

                Vector<double> settlingReverse = Vector<double>.Build.Dense(settlingSampleLength);

                for (int j = 0; j < settling.Count; j++)
                {
                    // For N samples, settlingReverse[N - 1] = -settling[0] = 0, and the sample
                    // before it is -sin(2 pi f0 / fs), which is negative for a small phase step.
                    // So the segment climbs into zero just as the sweep starts climbing from zero.
                    settlingReverse[j] = - settling[settling.Count - 1 - j];
                    // The settling segment gets the fade-in only when FadeIn is non-zero and
                    // shorter than settlingTime; otherwise it starts at full level.
                    if (sweepSineSettings.FadeIn != 0 && sweepSineSettings.FadeIn < settlingTime)
                    {
                        if (j <= sweepSineSettings.FadeIn * sampleRate)
                        {
                            // mu runs from 0 to 1 over FadeIn seconds: FadeIn 0.5 s at 96000 Hz
                            // spans 48000 samples, and at j = 24000 the linear gain is 0.5.
                            double mu = j / (sweepSineSettings.FadeIn * sampleRate);
                            // The fade curves all rise from 0 at mu = 0 to 1 at mu = 1 and differ
                            // only in shape; a FadeMode outside these four cases leaves the sample
                            // unchanged.
                            switch (sweepSineSettings.FadeMode)
                            {
                                case FadeType.Linear:
                                    settlingReverse[j] *= LinearInterpolate(0, 1, mu);
                                    break;
                                case FadeType.Cosine:
                                    settlingReverse[j] *= CosineInterpolate(0, 1, mu);
                                    break;
                                case FadeType.Cubic:
                                    settlingReverse[j] *= CubicInterpolate(0, 0, 1, 1, mu);
                                    break;
                                case FadeType.Hermite:
                                    settlingReverse[j] *= HermiteInterpolate(0, 0, 1, 1, mu, -0.5, 0.0);
                                    break;
                            }
                        }
                    }
                }

                if (eqFile != "")
                {
                    // The settling segment is the first block the equalization filter sees, so it
                    // takes the true flag, and the sweep blocks after it pass false.
                    combinedSignalDouble = Filtering.FIRCustomFilter(settlingReverse, true, data.ToVector(), data.Frequencies[1] - data.Frequencies[0], sampleRate, equalizationSettings.FilterLength - 1, -1);
                }
                else
                {
                    // Without equalization the reversed settling tone is copied unchanged.
                    combinedSignalDouble = settlingReverse.Clone();
                }

                combinedSignal = new float[combinedSignalDouble.Count];
                for (int j = 0; j < combinedSignalDouble.Count; j++)
                {
                    combinedSignal[j] = (float)(combinedSignalDouble[j] / Scaling);
                }

                // Settling samples are written without updating peakLevel, so they do not count
                // toward the reported peak.
                writer.WriteSamples(combinedSignal, 0, combinedSignal.Length);
            }

            // Repetitions + 1 runs in total; Repetitions 2 writes three sweeps.
            for (int k = 0; k < sweepSineSettings.Repetitions + 1; k++)
            {
                if (k != 0)
                {
                    // Between runs, Silence seconds of zeros are written one sample per call,
                    // bypassing the filters and the Scaling division.
                    if (sweepSineSettings.Silence != 0)
                    {
                        int nSampleSilence = Convert.ToInt32(sweepSineSettings.Silence * sampleRate);
                        for (int j = 0; j < nSampleSilence; j++)
                        {
                            combinedSignal = new float[1];
                            combinedSignal[0] = 0;
                            writer.WriteSamples(combinedSignal, 0, combinedSignal.Length);
                        }
                    }
                }

                // Time inside each run restarts at sample 0, so every repetition begins from the
                // same phase and frequency.
                for (int i = 0; i < numberOfBlock; i++)
                {
                    // Each generated sample depends only on its absolute position in the run, so
                    // the block size does not change the unfiltered waveform.
                    sig = Vector<double>.Build.Dense(BlockSize);
                    for (int j = 0; j < BlockSize; j++)
                    {
                        switch (sweepSineSettings.SweepMode)
                        {
                            case ScanningModeType.Linear:
                                // Linear sweep: slope is Hz per second and the phase is 2 pi (f0 +
                                // slope t / 2) t, so the instantaneous frequency is f0 + slope t.
                                // For example, 20 Hz to 20020 Hz over 10 s gives 2000 Hz/s and
                                // 10020 Hz at t = 5 s.
                                slope = (sweepSineSettings.EndFrequency - sweepSineSettings.StartFrequency) / sweepSineSettings.SweepTime;
                                sig[j] = Math.Sqrt(2) * sweepSineSettings.Level * Math.Sin(2 * Math.PI * (0.5 * slope * ((j + i * BlockSize) / (double)sampleRate) + sweepSineSettings.StartFrequency) * (j + i * BlockSize) / sampleRate);
                                break;
                            case ScanningModeType.Logarithmic:
                                // Logarithmic sweep: slope is octaves per minute, log2(f1 / f0)
                                // divided by SweepTime in minutes. The phase is 2 pi f0 (2^(r t) -
                                // 1) / (r ln 2) with r = slope / 60 octaves per second, giving
                                // instantaneous frequency f0 2^(r t). For example, 20 Hz to 20480
                                // Hz over 60 s is 10 octaves per minute and reaches 20480 Hz at t
                                // = 60 s.
                                slope = Math.Log(sweepSineSettings.EndFrequency / sweepSineSettings.StartFrequency) / Math.Log(2) / (sweepSineSettings.SweepTime / 60);
                                sig[j] = Math.Sqrt(2) * sweepSineSettings.Level * Math.Sin(2 * Math.PI * (sweepSineSettings.StartFrequency * (-1 + Math.Pow(2, (slope / 60.0) * ((j + i * BlockSize) / (double)sampleRate))) / ((slope / 60.0) * Math.Log(2))));
                                break;
                        }
                        // The sweep itself fades in only when there is no settling segment;
                        // otherwise the settling segment carries the fade-in.
                        if (settlingTime == 0)
                        {
                            if (sweepSineSettings.FadeIn != 0)
                            {
                                if (j + i * BlockSize <= sweepSineSettings.FadeIn * sampleRate)
                                {
                                    // mu is 0 at the run's first sample and reaches 1 at position
                                    // FadeIn * sampleRate.
                                    double mu = (j + i * BlockSize) / (sweepSineSettings.FadeIn * sampleRate);
                                    switch (sweepSineSettings.FadeMode)
                                    {
                                        case FadeType.Linear:
                                            sig[j] *= LinearInterpolate(0, 1, mu);
                                            break;
                                        case FadeType.Cosine:
                                            sig[j] *= CosineInterpolate(0, 1, mu);
                                            break;
                                        case FadeType.Cubic:
                                            sig[j] *= CubicInterpolate(0, 0, 1, 1, mu);
                                            break;
                                        case FadeType.Hermite:
                                            sig[j] *= HermiteInterpolate(0, 0, 1, 1, mu, -0.5, 0.0);
                                            break;
                                    }
                                }
                            }
                        }
                        // Fade-out applies to the last FadeOut seconds of each run. With SweepTime
                        // 10 s and FadeOut 1 s at 96000 Hz it starts at sample 864000, and sample
                        // 912000 has mu 0.5.
                        if (sweepSineSettings.FadeOut != 0)
                        {
                            if (j + i * BlockSize >= (sweepSineSettings.SweepTime - sweepSineSettings.FadeOut) * sampleRate)
                            {
                                // mu is the fraction of the fade-out span already passed.
                                double mu = (j + i * BlockSize - (sweepSineSettings.SweepTime - sweepSineSettings.FadeOut) * sampleRate) / (sweepSineSettings.FadeOut * sampleRate);
                                switch (sweepSineSettings.FadeMode)
                                {
                                    case FadeType.Linear:
                                        sig[j] *= LinearInterpolate(1, 0, mu);
                                        break;
                                    case FadeType.Cosine:
                                        sig[j] *= CosineInterpolate(1, 0, mu);
                                        break;
                                    case FadeType.Cubic:
                                        // CubicInterpolate(1, 1, 0, 0, mu) falls from 1 at mu = 0
                                        // to 0 at mu = 1.
                                        sig[j] *= CubicInterpolate(1, 1, 0, 0, mu);
                                        break;
                                    case FadeType.Hermite:
                                        sig[j] *= HermiteInterpolate(1, 1, 0, 0, mu, -0.5, 0.0);
                                        break;
                                }
                            }
                        }
                    }

                    if (eqFile != "")
                    {
                        // Without settling, the first block of each repetition carries the true
                        // flag. With settling, the filter already received its first block in the
                        // settling segment, so every sweep block passes false.
                        if (settlingTime == 0)
                        {
                            combinedSignalDouble = Filtering.FIRCustomFilter(sig, i == 0, data.ToVector(), data.Frequencies[1] - data.Frequencies[0], sampleRate, equalizationSettings.FilterLength - 1, -1);
                        }
                        else
                        {
                            combinedSignalDouble = Filtering.FIRCustomFilter(sig, false, data.ToVector(), data.Frequencies[1] - data.Frequencies[0], sampleRate, equalizationSettings.FilterLength - 1, -1);
                        }
                    }
                    else
                    {
                        combinedSignalDouble = sig.Clone();
                    }

                    // Float conversion after division by Scaling, as for the settling segment.
                    combinedSignal = new float[combinedSignalDouble.Count];
                    for (int j = 0; j < combinedSignalDouble.Count; j++)
                    {
                        combinedSignal[j] = (float)(combinedSignalDouble[j] / Scaling);
                    }

                    peakLevel = Math.Max(peakLevel, PeakValue(combinedSignal));
                    writer.WriteSamples(combinedSignal, 0, combinedSignal.Length);
                }
                // The remainder of each run repeats the per-sample steps from absolute position
                // numberOfBlock * BlockSize.
                sig = Vector<double>.Build.Dense(remainingBlockSize);
                for (int j = 0; j < remainingBlockSize; j++)
                {
                    switch (sweepSineSettings.SweepMode)
                    {
                        case ScanningModeType.Linear:
                            slope = (sweepSineSettings.EndFrequency - sweepSineSettings.StartFrequency) / sweepSineSettings.SweepTime;
                            sig[j] = Math.Sqrt(2) * sweepSineSettings.Level * Math.Sin(2 * Math.PI * (0.5 * slope * ((j + numberOfBlock * BlockSize) / (double)sampleRate) + sweepSineSettings.StartFrequency) * (j + numberOfBlock * BlockSize) / sampleRate);
                            break;
                        case ScanningModeType.Logarithmic:
                            slope = Math.Log(sweepSineSettings.EndFrequency / sweepSineSettings.StartFrequency) / Math.Log(2) / (sweepSineSettings.SweepTime / 60);
                            sig[j] = Math.Sqrt(2) * sweepSineSettings.Level * Math.Sin(2 * Math.PI * (sweepSineSettings.StartFrequency * (-1 + Math.Pow(2, (slope / 60.0) * ((j + numberOfBlock * BlockSize) / (double)sampleRate))) / ((slope / 60.0) * Math.Log(2))));
                            break;
                    }
                    if (settlingTime == 0)
                    {
                        if (sweepSineSettings.FadeIn != 0)
                        {
                            if (j + numberOfBlock * BlockSize <= sweepSineSettings.FadeIn * sampleRate)
                            {
                                // The remainder continues the fade-in positions, so a fade longer
                                // than the full blocks still completes here.
                                double mu = (j + numberOfBlock * BlockSize) / (sweepSineSettings.FadeIn * sampleRate);
                                switch (sweepSineSettings.FadeMode)
                                {
                                    case FadeType.Linear:
                                        sig[j] *= LinearInterpolate(0, 1, mu);
                                        break;
                                    case FadeType.Cosine:
                                        sig[j] *= CosineInterpolate(0, 1, mu);
                                        break;
                                    case FadeType.Cubic:
                                        sig[j] *= CubicInterpolate(0, 0, 1, 1, mu);
                                        break;
                                    case FadeType.Hermite:
                                        sig[j] *= HermiteInterpolate(0, 0, 1, 1, mu, -0.5, 0.0);
                                        break;
                                }
                            }
                        }
                    }
                    if (sweepSineSettings.FadeOut != 0)
                    {
                        if (j + numberOfBlock * BlockSize >= (sweepSineSettings.SweepTime - sweepSineSettings.FadeOut) * sampleRate)
                        {
                            // Same fade-out fraction as in the full blocks, measured from the
                            // run's start.
                            double mu = (j + numberOfBlock * BlockSize - (sweepSineSettings.SweepTime - sweepSineSettings.FadeOut) * sampleRate) / (sweepSineSettings.FadeOut * sampleRate);
                            switch (sweepSineSettings.FadeMode)
                            {
                                case FadeType.Linear:
                                    sig[j] *= LinearInterpolate(1, 0, mu);
                                    break;
                                case FadeType.Cosine:
                                    sig[j] *= CosineInterpolate(1, 0, mu);
                                    break;
                                case FadeType.Cubic:
                                    sig[j] *= CubicInterpolate(1, 1, 0, 0, mu);
                                    break;
                                case FadeType.Hermite:
                                    sig[j] *= HermiteInterpolate(1, 1, 0, 0, mu, -0.5, 0.0);
                                    break;
                            }
                        }
                    }
                }

                if (eqFile != "")
                {
                    // The remainder passes false to the filter.
                    combinedSignalDouble = Filtering.FIRCustomFilter(sig, false, data.ToVector(), data.Frequencies[1] - data.Frequencies[0], sampleRate, equalizationSettings.FilterLength - 1, -1);
                }
                else
                {
                    combinedSignalDouble = sig.Clone();
                }

                combinedSignal = new float[combinedSignalDouble.Count];
                for (int j = 0; j < combinedSignalDouble.Count; j++)
                {
                    combinedSignal[j] = (float)(combinedSignalDouble[j] / Scaling);
                }

                peakLevel = Math.Max(peakLevel, PeakValue(combinedSignal));
                writer.WriteSamples(combinedSignal, 0, combinedSignal.Length);
            }

            // The writer is closed once, after all repetitions, and the custom filter is released
            // afterwards.
            writer.Close();
            writer.Dispose();

            if (eqFile != "")
                Filtering.DisposeFIRCustomFilter();

            if (peakLevel <= 1f)
            {
                return new GenResult("", peakLevel, true, true);
            }
            else
            {
                return new GenResult("", peakLevel, false, true);
            }
        }

        /// <summary>
        /// Writes a stepped sine: one sine segment per frequency from GetStepFrequencies, joined by
        /// transition samples, with per-step gains from the equalization response when one is
        /// given. Samples come from a SineWaveProvider whose frequency is changed at each step.
        /// Each segment's start and end sample are recorded in a FrequencyProfile that is saved as
        /// XML beside the WAV file.
        /// </summary>
        public static GenResult CreateStepSineSignal(double Scaling, double settlingTime, StepSineSettings stepSineSettings, EqualizationSettings equalizationSettings, string path, string eqFile, string filename, int sampleRate = 96000)
        {
            float peakLevel = 0;

            // Level holds one equalization gain per step and stays null without equalization;
            // every use of it sits behind the eqFile test.
            double[] Level = null;

            // Equalization is loaded before the WAV writer exists, so the early returns here have
            // no writer to close.
            if (eqFile != "")
            {
                if (File.Exists(path + "\\" + eqFile))
                {
                    // Here the response is not resampled to an even grid; it is interpolated at
                    // the step frequencies instead.
                    FRFData data = null;

                    if (eqFile.EndsWith(".xml"))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(FRFData));
                        using (StreamReader reader = new StreamReader(path + "\\" + eqFile))
                        {
                            data = serializer.Deserialize(reader) as FRFData;
                        }
                    }

                    if (eqFile.EndsWith(".csv"))
                    {
                        TextReader reader;
                        try
                        {
                            reader = new StreamReader(path + "\\" + eqFile);
                        }
                        catch (IOException exc)
                        {
                            // No writer exists yet, so an open failure only returns the message.
                            return new GenResult(exc.Message, peakLevel, false, true);
                        }
                        int count = 0;
                        string str;
                        while ((str = reader.ReadLine()) != null)
                        {
                            count++;
                        }
                        reader.Close();
                        reader = null;

                        reader = new StreamReader(path + "\\" + eqFile);
                        // Same five-line header layout as in the other generators, parsed with the
                        // current culture.
                        data = new FRFData(reader.ReadLine().Split(',')[1], count - 5);
                        for (int i = 1; i <= 4; i++)
                        {
                            reader.ReadLine();
                        }
                        int j = 0;
                        while ((str = reader.ReadLine()) != null)
                        {
                            string[] sText = str.Split(',');
                            Double.TryParse(sText[0], out data.Frequencies[j]);
                            Double.TryParse(sText[1], out data.Real[j]);
                            Double.TryParse(sText[2], out data.Imaginary[j]);
                            j++;
                        }
                        reader.Close();
                        reader = null;
                    }

                    if (eqFile.EndsWith(".mat"))
                    {
                        data = new FRFData();
                        data.Frequencies = Import.MatlabBinaryArray("frequency", path + "\\" + eqFile).ToArray();
                        data.Real = Import.MatlabBinaryArray("real", path + "\\" + eqFile).ToArray();
                        data.Imaginary = Import.MatlabBinaryArray("imag", path + "\\" + eqFile).ToArray();
                        data.Size = data.Frequencies.Length;
                    }

                    if (data.Frequencies[1] - data.Frequencies[0] < 0)
                    {
                        data.Frequencies = data.Frequencies.Reverse().ToArray();
                        data.Real = data.Real.Reverse().ToArray();
                        data.Imaginary = data.Imaginary.Reverse().ToArray();
                    }

                    // Interpolation works on ascending frequencies, so a descending step list is
                    // reversed here and restored after interpolation; stepFlag records the
                    // reversal.
                    double[] stepFreq = stepSineSettings.GetStepFrequencies().ToArray();
                    bool stepFlag = false;

                    // Only the first two step frequencies decide the direction.
                    if (stepFreq[1] - stepFreq[0] < 0)
                    {
                        stepFreq = stepFreq.Reverse().ToArray();
                        stepFlag = true;
                    }

                    // newH1Real and newH1Imaginary get one slot per step frequency.
                    int stepLength = stepFreq.Length;
                    double[] newH1Real = new double[stepLength];
                    double[] newH1Imaginary = new double[stepLength];

                    // Real and imaginary parts are sampled at each step frequency, giving one
                    // complex value per step.
                    FIRFilterDesign.LinearInterpolation(data.Frequencies, data.Real, stepFreq, newH1Real, stepLength, 0);
                    FIRFilterDesign.LinearInterpolation(data.Frequencies, data.Imaginary, stepFreq, newH1Imaginary, stepLength, 0);

                    // The step list and both interpolated arrays are flipped back together, so
                    // they stay in the order GetStepFrequencies returns.
                    if (stepFlag)
                    {
                        stepFreq = stepFreq.Reverse().ToArray();
                        newH1Real = newH1Real.Reverse().ToArray();
                        newH1Imaginary = newH1Imaginary.Reverse().ToArray();
                    }

                    data.Frequencies = stepFreq;
                    data.Real = newH1Real;
                    data.Imaginary = newH1Imaginary;

                    // data is rebuilt on the step frequencies so its amplitudes line up with the
                    // steps.
                    data = new FRFData(data.Name, stepFreq, newH1Real, newH1Imaginary);

                    // Level[i] from GetAmplitude is paired with frequencySteps[i] in the loop
                    // below.
                    Level = data.GetAmplitude();
                }
                else
                {
                    return new GenResult("", peakLevel, true, false);
                }
            }

            // The WAV writer is created only after equalization has loaded.
            WaveFormat waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1);
            WaveFileWriter writer = new WaveFileWriter(filename, waveFormat);

            // profile collects one FrequencyStep entry per step for the XML file written at the
            // end.
            FrequencyProfile profile = new FrequencyProfile();

            // Step frequencies are fetched again in their original order, which matches the order
            // restored for Level.
            List<double> frequencySteps = stepSineSettings.GetStepFrequencies();
            double transitionSteps = stepSineSettings.GetTransitionFrequency();
            // The provider starts at the first step frequency; PortamentoTime is TransitionPoints
            // expressed in seconds, for example 960 points at 96000 Hz is 0.01 s.
            SineWaveProvider provider = new SineWaveProvider(frequencySteps[0], sampleRate);
            provider.CurrentPhaseStep = frequencySteps[0];
            provider.PortamentoTime = stepSineSettings.TransitionPoints / (double)sampleRate;

            // totalSteps is the running count of step samples written, and it is the base for
            // SampleStart.
            int totalSteps = 0;
            // Settling length is rounded up to whole cycles of the first frequency: 100 Hz and
            // 0.255 s give 26 cycles, 0.26 s, 24960 samples.
            int requiredCycle = (int)Math.Ceiling(frequencySteps[0] * settlingTime);
            int currentSteps = (int)Math.Ceiling((requiredCycle / frequencySteps[0]) * sampleRate);

            // The settling segment is scaled like step 0 but is neither recorded in the profile
            // nor counted in peakLevel. Since totalSteps still starts at 0, profile positions
            // count from the end of settling.
            if (settlingTime != 0)
            {
                float[] buffer = new float[currentSteps];
                provider.Read(buffer, 0, currentSteps);
                for (int j = 0; j < buffer.Length; j++)
                {
                    if (eqFile != "")
                    {
                        // sqrt(2) times Level makes Level an RMS value; with equalization it is
                        // further multiplied by the first step's gain.
                        buffer[j] = (float)(Math.Sqrt(2) * stepSineSettings.Level * Level[0]) * buffer[j] / (float)Scaling;
                    }
                    else
                    {
                        buffer[j] = (float)(Math.Sqrt(2) * stepSineSettings.Level) * buffer[j] / (float)Scaling;
                    }
                }

                writer.WriteSamples(buffer, 0, buffer.Length);
            }

            // One segment per step frequency, in list order.
            for (int i = 0; i < frequencySteps.Count; i++)
            {
                double step = frequencySteps[i];
                int requiredCycles;
                // Cycle count per step: a fixed SettlingPeriods for user-defined resolution.
                // Otherwise it is MinCycles at or below the transition frequency and, above it,
                // enough whole cycles to last MinDuration; 1000 Hz and 0.1 s give 100 cycles.
                if (stepSineSettings.ResolutionType == StepSineResolutionType.UserDefined)
                {
                    requiredCycles = stepSineSettings.SettlingPeriods;
                }
                else
                {
                    if (step <= transitionSteps)
                    {
                        requiredCycles = stepSineSettings.MinCycles;
                    }
                    else
                    {
                        requiredCycles = (int)Math.Ceiling(step * stepSineSettings.MinDuration);
                    }
                }
                // The final step gets one extra cycle, the span the period-long taper below then
                // scales.
                if (i == frequencySteps.Count - 1)
                    requiredCycles += 1;

                // Cycles are converted to samples and rounded up: 100 cycles at 1000 Hz and 96000
                // Hz give 9600 samples.
                int currentSampleLength = (int)Math.Ceiling((requiredCycles / step) * sampleRate);

                // The provider is switched to this step's frequency before its samples are read.
                provider.Frequency = frequencySteps[i];

                FrequencyStep freqStep = new FrequencyStep();
                freqStep.Frequency = step;

                // Both branches place steps the same way. Step 0 covers samples 0 to length - 1.
                // Each later step starts TransitionPoints after the running total, and its buffer
                // grows by TransitionPoints so the transition is written ahead of the recorded
                // range. Example: step 0 with 9600 samples ends at 9599; step 1 with 4800 samples
                // and 960 transition points starts at 10560, ends at 15359 and writes 5760
                // samples.
                if (settlingTime != 0)
                {
                    if (i == 0)
                    {
                        freqStep.SampleStart = 0;
                        freqStep.SampleEnd = freqStep.SampleStart + currentSampleLength - 1;
                    }
                    else
                    {
                        freqStep.SampleStart = totalSteps + stepSineSettings.TransitionPoints;
                        freqStep.SampleEnd = freqStep.SampleStart + currentSampleLength - 1;
                        currentSampleLength += stepSineSettings.TransitionPoints;
                    }

                }
                else
                {
                    if (i == 0)
                    {
                        freqStep.SampleStart = 0;
                        freqStep.SampleEnd = freqStep.SampleStart + currentSampleLength - 1;
                    }
                    else
                    {
                        freqStep.SampleStart = totalSteps + stepSineSettings.TransitionPoints;
                        freqStep.SampleEnd = freqStep.SampleStart + currentSampleLength - 1;
                        currentSampleLength += stepSineSettings.TransitionPoints;
                    }
                }

                // Entries are added in step order before the samples are generated.
                profile.FrequencySteps.Add(freqStep);

                // The buffer length includes any transition samples, so the provider is read for
                // the whole segment.
                float[] buffer = new float[currentSampleLength];
                provider.Read(buffer, 0, currentSampleLength);

                if (i == frequencySteps.Count - 1)
                {
                    // samples is one period of the final frequency truncated to whole samples, 96
                    // at 1000 Hz and 96000 Hz; the buffer's last that many samples are scaled by a
                    // cosine gain.
                    int samples = (int)((1 / step) * sampleRate);
                    for (int k = buffer.Length - samples; k < buffer.Length; k++)
                    {
                        double mu = (k - buffer.Length - samples) / (double)samples;
                        buffer[k] *= (float)CosineInterpolate(1, 0, mu);
                    }
                }

                if (eqFile != "")
                {
                    // For steps after the first, the gain moves from the previous step's Level to
                    // this one's with a cosine curve over the transition samples, then holds.
                    // Halfway through 960 transition points mu is 0.5 and the gain is the average
                    // of the two.
                    if (i > 0)
                    {
                        for (int j = 0; j < buffer.Length; j++)
                        {
                            if (j < stepSineSettings.TransitionPoints)
                            {
                                double mu = (double)j / (double)stepSineSettings.TransitionPoints;
                                buffer[j] = (float)(Math.Sqrt(2) * stepSineSettings.Level * CosineInterpolate(Level[i - 1], Level[i], mu)) * buffer[j] / (float)Scaling;
                            }
                            else
                            {
                                buffer[j] = (float)(Math.Sqrt(2) * stepSineSettings.Level * Level[i]) * buffer[j] / (float)Scaling;
                            }
                        }
                    }
                    else
                    {
                        for (int j = 0; j < buffer.Length; j++)
                        {
                            buffer[j] = (float)(Math.Sqrt(2) * stepSineSettings.Level * Level[i]) * buffer[j] / (float)Scaling;
                        }
                    }
                }
                else
                {
                    // Without equalization every sample gets the same sqrt(2) * Level / Scaling
                    // gain.
                    for (int j = 0; j < buffer.Length; j++)
                    {
                        buffer[j] = (float)(Math.Sqrt(2) * stepSineSettings.Level) * buffer[j] / (float)Scaling;
                    }
                }

                // Only step segments update peakLevel.
                peakLevel = Math.Max(peakLevel, PeakValue(buffer));

                writer.WriteSamples(buffer, 0, buffer.Length);

                // totalSteps counts every step sample written, transitions included; in the
                // example above it reaches 15360 after step 1.
                totalSteps += currentSampleLength;
            }

            // The WAV is finished before the profile XML is written.
            writer.Close();
            writer.Dispose();


            // The profile goes to filename with .wav replaced by ' - Frequency Profile.xml', so
            // run.wav becomes 'run - Frequency Profile.xml'; an existing file of that name is
            // overwritten.
            XmlSerializer x = new XmlSerializer(typeof(FrequencyProfile));
            using (StreamWriter sw = new StreamWriter(filename.Replace(".wav", " - Frequency Profile.xml"), false))
            {
                x.Serialize(sw, profile);
            }

            if (peakLevel <= 1f)
            {
                return new GenResult("", peakLevel, true, true);
            }
            else
            {
                return new GenResult("", peakLevel, false, true);
            }
        }

        /// <summary>
        /// Copies one channel of an existing WAV file into a new mono float file, optionally
        /// equalized, and scales it so that the source channel's RMS maps to Level. The source is
        /// read twice: a first pass measures the RMS of the chosen channel over the whole file. The
        /// reader is then rewound, and a second pass filters, scales and writes block by block.
        /// </summary>
        public static GenResult CreateWaveformStreaming(double Scaling, WaveformStreamingSettings waveformStreamingSettings, EqualizationSettings equalizationSettings, string path, string eqFile, string filename, int sampleRate = 96000)
        {
            float peakLevel = 0;
            int BlockSize = 4096;

            if (eqFile != "")
            {
                // Block size as in the other generators: 4096, or twice FilterLength - 1 with
                // equalization.
                BlockSize = (equalizationSettings.FilterLength - 1) * 2;
            }

            WaveFormat waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1);
            WaveFileWriter writer = new WaveFileWriter(filename, waveFormat);

            // Source samples come through ToSampleProvider as interleaved floats, one per channel
            // per frame.
            WaveFileReader reader = new WaveFileReader(waveformStreamingSettings.Filename);
            ISampleProvider provider = reader.ToSampleProvider();

            // ChannelIndex is 1-based: a stereo file accepts 1 or 2, and 3 is rejected with a
            // message naming the channel count.
            if (waveformStreamingSettings.ChannelIndex > reader.WaveFormat.Channels)
            {
                string message = "Number of channels in the selected file (" + reader.WaveFormat.Channels + ") is lower than the channel index defined.";
                writer.Close();
                writer.Dispose();
                reader.Close();
                reader.Dispose();
                return new GenResult(message, peakLevel, false, true);
            }

            // SampleCount is used as the number of frames per channel, since each read requests
            // Channels * BlockSize floats.
            long numberOfSampleLong = reader.SampleCount;
            
            int numberOfSample = (int)numberOfSampleLong;
            // Full blocks and the remainder split the frames the same way in both passes.
            int numberOfBlock = numberOfSample / BlockSize;
            int remainingBlockSize = numberOfSample % BlockSize;

            // sig holds one interleaved block and is reused for every full block of the first
            // pass.
            float[] sig = new float[reader.WaveFormat.Channels * BlockSize];
            // combinedRMS accumulates over every chosen-channel sample of the first pass, and
            // nSampleLoaded counts those samples.
            double combinedRMS = 0;
            int nSampleLoaded = 0;
            for (int i = 0; i < numberOfBlock; i++)
            {
                Vector<double> signal = Vector<double>.Build.Dense(BlockSize);

                provider.Read(sig, 0, reader.WaveFormat.Channels * BlockSize);

                for (int j = 0; j < (reader.WaveFormat.Channels * BlockSize); j++)
                {
                    // De-interleaving: j % Channels is the channel and j / Channels the frame, so
                    // with two channels and ChannelIndex 2 the entries j = 1, 3, 5 become frames
                    // 0, 1, 2.
                    int chanIndex = j % reader.WaveFormat.Channels;
                    int sampleIndex = j / reader.WaveFormat.Channels;
                    if (chanIndex == waveformStreamingSettings.ChannelIndex - 1)
                    {
                        signal[sampleIndex] = sig[j];
                        // Averaging.Linear is given the count including this sample, the running
                        // value and the squared sample; the square root taken after the pass turns
                        // the result into the channel's RMS.
                        combinedRMS = Averaging.Linear(nSampleLoaded + 1, combinedRMS, Math.Pow(signal[sampleIndex], 2));
                        nSampleLoaded += 1;
                    }
                }
            }

            // The first pass reads the remainder frames with the same steps, using a buffer sized
            // to them.
            Vector<double> sig2 = Vector<double>.Build.Dense(remainingBlockSize);

            sig = new float[reader.WaveFormat.Channels * remainingBlockSize];
            // Reads exactly the remaining interleaved floats.
            provider.Read(sig, 0, reader.WaveFormat.Channels * remainingBlockSize);

            for (int j = 0; j < (reader.WaveFormat.Channels * remainingBlockSize); j++)
            {
                int chanIndex = j % reader.WaveFormat.Channels;
                int sampleIndex = j / reader.WaveFormat.Channels;
                if (chanIndex == waveformStreamingSettings.ChannelIndex - 1)
                {
                    sig2[sampleIndex] = sig[j];
                    combinedRMS = Averaging.Linear(nSampleLoaded + 1, combinedRMS, Math.Pow(sig2[sampleIndex], 2));
                    nSampleLoaded += 1;
                }
            }
            combinedRMS = Math.Sqrt(combinedRMS);

            // Rewinding the reader lets the second pass read the source again from its start
            // through the same sample provider.
            reader.Position = 0;

            Vector<double> combinedSignalDouble = null;

            FRFData data = null;

            // The equalization file is loaded between the two passes, so failures here close both
            // the writer and the source reader.
            if (eqFile != "")
            {
                if (File.Exists(path + "\\" + eqFile))
                {
                    if (eqFile.EndsWith(".xml"))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(FRFData));
                        using (StreamReader reader2 = new StreamReader(path + "\\" + eqFile))
                        {
                            data = serializer.Deserialize(reader2) as FRFData;
                        }
                    }

                    if (eqFile.EndsWith(".csv"))
                    {
                        TextReader reader2;
                        try
                        {
                            reader2 = new StreamReader(path + "\\" + eqFile);
                        }
                        catch (IOException exc)
                        {
                            // On this early return, the writer and the source reader are
                            // closed.
                            writer.Close();
                            // The writer is disposed after closing, then the source reader gets
                            // the same treatment.
                            writer.Dispose();
                            reader.Close();
                            reader.Dispose();
                            return new GenResult(exc.Message, peakLevel, false, true);
                        }
                        int count = 0;
                        string str;
                        while ((str = reader2.ReadLine()) != null)
                        {
                            count++;
                        }
                        reader2.Close();
                        reader2 = null;

                        reader2 = new StreamReader(path + "\\" + eqFile);
                        data = new FRFData(reader2.ReadLine().Split(',')[1], count - 5);
                        for (int i = 1; i <= 4; i++)
                        {
                            reader2.ReadLine();
                        }
                        int j = 0;
                        while ((str = reader2.ReadLine()) != null)
                        {
                            string[] sText = str.Split(',');
                            Double.TryParse(sText[0], out data.Frequencies[j]);
                            Double.TryParse(sText[1], out data.Real[j]);
                            Double.TryParse(sText[2], out data.Imaginary[j]);
                            j++;
                        }
                        reader2.Close();
                        reader2 = null;
                    }

                    if (eqFile.EndsWith(".mat"))
                    {
                        data = new FRFData();
                        data.Frequencies = Import.MatlabBinaryArray("frequency", path + "\\" + eqFile).ToArray();
                        data.Real = Import.MatlabBinaryArray("real", path + "\\" + eqFile).ToArray();
                        data.Imaginary = Import.MatlabBinaryArray("imag", path + "\\" + eqFile).ToArray();
                        data.Size = data.Frequencies.Length;
                    }

                    // Descending responses are reversed to ascending order.
                    if (data.Frequencies[1] - data.Frequencies[0] < 0)
                    {
                        data.Frequencies = data.Frequencies.Reverse().ToArray();
                        data.Real = data.Real.Reverse().ToArray();
                        data.Imaginary = data.Imaginary.Reverse().ToArray();
                    }

                    // Uneven spacing is resampled onto an even grid as in the other generators.
                    if (data.Frequencies[1] - data.Frequencies[0] != data.Frequencies[data.Frequencies.Length - 1] - data.Frequencies[data.Frequencies.Length - 2])
                    {
                        double deltaF = data.Frequencies[1] - data.Frequencies[0];
                        double totalF = data.Frequencies[data.Frequencies.Length - 1] - data.Frequencies[0];
                        int newLength = (int)(totalF / deltaF) + 1;

                        double[] newFrequencies = new double[newLength];
                        double[] newH1Real = new double[newLength];
                        double[] newH1Imaginary = new double[newLength];

                        for (int i = 0; i < newLength; i++)
                        {
                            newFrequencies[i] = data.Frequencies[0] + i * deltaF;
                        }

                        FIRFilterDesign.LinearInterpolation(data.Frequencies, data.Real, newFrequencies, newH1Real, newLength, 0);
                        FIRFilterDesign.LinearInterpolation(data.Frequencies, data.Imaginary, newFrequencies, newH1Imaginary, newLength, 0);

                        data.Frequencies = newFrequencies;
                        data.Real = newH1Real;
                        data.Imaginary = newH1Imaginary;

                        data = new FRFData(data.Name, newFrequencies, newH1Real, newH1Imaginary);
                    }
                }
                else
                {
                    // A missing equalization file also releases both files before returning.
                    writer.Close();
                    writer.Dispose();
                    reader.Close();
                    reader.Dispose();
                    return new GenResult("", peakLevel, true, false);
                }
            }

            // sig is resized back to a full interleaved block, since the first pass's remainder
            // left it shorter.
            sig = new float[reader.WaveFormat.Channels * BlockSize];
            for (int i = 0; i < numberOfBlock; i++)
            {
                Vector<double> signal = Vector<double>.Build.Dense(BlockSize);

                provider.Read(sig, 0, reader.WaveFormat.Channels * BlockSize);

                for (int j = 0; j < (reader.WaveFormat.Channels * BlockSize); j++)
                {
                    int chanIndex = j % reader.WaveFormat.Channels;
                    int sampleIndex = j / reader.WaveFormat.Channels;
                    if (chanIndex == waveformStreamingSettings.ChannelIndex - 1)
                    {
                        signal[sampleIndex] = sig[j];
                    }
                }
                if (eqFile != "")
                {
                    // The first-block flag is true only for i == 0; the remainder passes false.
                    combinedSignalDouble = Filtering.FIRCustomFilter(signal, i == 0, data.ToVector(), data.Frequencies[1] - data.Frequencies[0], sampleRate, equalizationSettings.FilterLength - 1, -1);
                }
                else
                {
                    combinedSignalDouble = signal.Clone();
                }

                // The gain uses the RMS of the unfiltered source channel over the whole file, so
                // every block gets the same factor; RMS 0.1 and Level 0.5 give a gain of 5. The
                // RMS after equalization can therefore differ from Level.
                double newLevel = waveformStreamingSettings.Level / combinedRMS;
                combinedSignalDouble = combinedSignalDouble.Multiply(newLevel);

                float[] combinedSignal = new float[combinedSignalDouble.Count];
                for (int j = 0; j < combinedSignalDouble.Count; j++)
                {
                    combinedSignal[j] = (float)(combinedSignalDouble[j] / Scaling);
                }

                peakLevel = Math.Max(peakLevel, PeakValue(combinedSignal));
                writer.WriteSamples(combinedSignal, 0, combinedSignal.Length);
            }
            // Remainder frames of the second pass, de-interleaved the same way.
            Vector<double> signal2 = Vector<double>.Build.Dense(remainingBlockSize);

            sig = new float[reader.WaveFormat.Channels * remainingBlockSize];
            provider.Read(sig, 0, reader.WaveFormat.Channels * remainingBlockSize);

            for (int j = 0; j < (reader.WaveFormat.Channels * remainingBlockSize); j++)
            {
                int chanIndex = j % reader.WaveFormat.Channels;
                int sampleIndex = j / reader.WaveFormat.Channels;
                if (chanIndex == waveformStreamingSettings.ChannelIndex - 1)
                {
                    signal2[sampleIndex] = sig[j];
                }
            }
            if (eqFile != "")
            {
                combinedSignalDouble = Filtering.FIRCustomFilter(signal2, false, data.ToVector(), data.Frequencies[1] - data.Frequencies[0], sampleRate, equalizationSettings.FilterLength - 1, -1);
            }
            else
            {
                combinedSignalDouble = signal2.Clone();
            }

            // Same whole-file gain as for the full blocks.
            double _newLevel = waveformStreamingSettings.Level / combinedRMS;
            combinedSignalDouble = combinedSignalDouble.Multiply(_newLevel);

            float[] _combinedSignal = new float[combinedSignalDouble.Count];
            for (int j = 0; j < combinedSignalDouble.Count; j++)
            {
                _combinedSignal[j] = (float)(combinedSignalDouble[j] / Scaling);
            }

            peakLevel = Math.Max(peakLevel, PeakValue(_combinedSignal));
            writer.WriteSamples(_combinedSignal, 0, _combinedSignal.Length);

            // Both files are closed before the equalization filter is released.
            writer.Close();
            writer.Dispose();

            reader.Close();
            reader.Dispose();

            if (eqFile != "")
                Filtering.DisposeFIRCustomFilter();

            // The peak flag works as in the other generators: true when the largest written sample
            // is at most 1.
            if (peakLevel <= 1f)
            {
                return new GenResult("", peakLevel, true, true);
            }
            else
            {
                return new GenResult("", peakLevel, false, true);
            }
        }
    }
}
