// Signal-processing checks through 004's own classes, called as the program calls them; the
// native work underneath is stubs/ipps (libipps-8.0.so). Each test fails if the computation breaks.
using System;
using System.Linq;
using System.Numerics;
using MathNet.Numerics.LinearAlgebra;
using SignalProcessing.Library;
using Xunit;

public class SignalProcessingTests
{
    const int Fs = 48000;

    static Vector<double> Tone(int n, double f, double amp = 1.0, int offset = 0) =>
        Vector<double>.Build.Dense(n, i => amp * Math.Sin(2 * Math.PI * f * (i + offset) / Fs));

    static double Rms(Vector<double> v, int from) =>
        Math.Sqrt(v.SubVector(from, v.Count - from).PointwiseMultiply(v.SubVector(from, v.Count - from)).Sum() / (v.Count - from));

    static double Db(double ratio) => 20 * Math.Log10(ratio);

    static Vector<double> Noise(int n, int seed)
    {
        var rnd = new Random(seed);
        return Vector<double>.Build.Dense(n, _ => rnd.NextDouble() * 2 - 1);
    }

    [Fact]
    public void FftSpectrumGivesSineLevelAtItsBin()
    {
        // 0.7·sin at bin 100 plus 0.3·cos at bin 345. FFT_Transform reads y[N-i], so a sine
        // (IPP's -j·A/2 at +k) comes out as +j·A: this pins the e^{-j} sign and the ÷N scale.
        int n = 4096;
        var x = Vector<double>.Build.Dense(n, i => 0.7 * Math.Sin(2 * Math.PI * 100 * i / n) + 0.3 * Math.Cos(2 * Math.PI * 345 * i / n));
        Vector<Complex> s = FFT_Transform.Calculate(x);
        Assert.Equal(n / 2 + 1, s.Count);
        Assert.True((s[100] - new Complex(0, 0.7)).Magnitude < 1e-9, s[100].ToString());
        Assert.True((s[345] - new Complex(0.3, 0)).Magnitude < 1e-9, s[345].ToString());
        Assert.True(s.Where((c, k) => k != 100 && k != 345).All(c => c.Magnitude < 1e-9));
    }

    [Fact]
    public void DftRoundTripsAndCrossCorrelationFindsDelay()
    {
        int n = 9600, delay = 123; // not a power of two: the any-length DFT path
        Vector<double> stimulus = Noise(n, 1);
        Assert.True((IDFT_Transform.Calculate(DFT_Transform.Calculate(stimulus)) - stimulus).AbsoluteMaximum() < 1e-9);

        // As Program.StepSineTestDataAndHandlers.cs CalculateInputChannelLatency: the response is the stimulus, later.
        var response = Vector<double>.Build.Dense(n, i => i >= delay ? 0.5 * stimulus[i - delay] : 0.0);
        Vector<Complex> cross = CrossSpectrum.Calculate(DFT_Transform.Calculate(response), DFT_Transform.Calculate(stimulus));
        Vector<double> ir = IDFT_Transform.Calculate(cross);
        Assert.Equal(delay, ir.AbsoluteMaximumIndex());
    }

    [Fact]
    public void FirBandPassPassesInBandToneAndStopsOutOfBandTone()
    {
        // As GeneratorHelper: edges as fractions of fs, 8192th order, two blocks with carried state.
        int order = 8192, n1 = 12000, n2 = 10000;
        double lo = 500.0 / Fs, hi = 5000.0 / Fs;
        foreach (var (f, inBand) in new[] { (1000.0, true), (100.0, false), (12000.0, false) })
        {
            Vector<double> a = Filtering.FIRBandPassFilter(Tone(n1, f), true, lo, hi, order);
            Vector<double> b = Filtering.FIRBandPassFilter(Tone(n2, f, 1.0, n1), false, lo, hi, order);
            Filtering.DisposeFIRBandPassFilter();
            Vector<double> y = Vector<double>.Build.DenseOfEnumerable(a.Concat(b)); // y[i] ≈ gain·x[i] (delay trimmed)
            Assert.Equal(n1 + n2 - order / 2, y.Count);
            Vector<double> x = Tone(y.Count, f);
            if (inBand)
                Assert.True((y - x).SubVector(order / 2, y.Count - order / 2).AbsoluteMaximum() < 0.01);
            else
                Assert.True(Rms(y, order / 2) < 0.01 / Math.Sqrt(2), $"{f} Hz: rms {Rms(y, order / 2)}");
        }
    }

    [Fact]
    public void AWeightingLeaves1kHzAndCuts100Hz()
    {
        int n = Fs / 2;
        foreach (var (f, expectedDb) in new[] { (1000.0, 0.0), (100.0, -19.1) })
        {
            Vector<double> whole = AcousticWeigthing.AWeighting(Tone(2 * n, f), true, Fs);
            AcousticWeigthing.AWeighting(Tone(n, f), true, Fs);
            Vector<double> y = AcousticWeigthing.AWeighting(Tone(n, f, 1.0, n), false, Fs);
            Assert.True((y - whole.SubVector(n, n)).AbsoluteMaximum() < 1e-9); // state carried across blocks
            Assert.InRange(Db(Rms(y, 0) * Math.Sqrt(2)), expectedDb - 0.3, expectedDb + 0.3);
        }
    }

    [Fact]
    public void CpbPutsToneLevelInItsThirdOctaveBand()
    {
        var settings = new CPBSettings { SamplingFrequency = Fs, BandwidthType = BandwidthTypes.Third, LowFrequency = 20, HighFrequency = 20000 };
        var cpb = new CPBProcessing(settings, 1);
        for (int blk = 0; blk < 4; blk++)
            cpb.Processing(Tone(Fs / 4, 1000, 1.0, blk * Fs / 4).ToColumnMatrix());
        cpb.Free();

        Vector<double> ms = cpb.ResponseCPBSpectrum.Column(0); // mean square per band
        int k = ms.MaximumIndex();
        Assert.Equal(1000, cpb.FrequencyAxis[k], 0);
        Assert.InRange(10 * Math.Log10(ms[k] / 0.5), -0.5, 0.5);
        Assert.True(10 * Math.Log10(ms[k - 1] / ms[k]) < -15 && 10 * Math.Log10(ms[k + 1] / ms[k]) < -15);
    }

    [Fact]
    public void CustomFirWithFlatResponsePassesSignalUnchanged()
    {
        // As GeneratorHelper's EQ path: FRF points from 0 to fs/2, FilterLength 8193, gain ref -1.
        int order = 8192, n1 = 12000, n2 = 10000;
        double df = 100;
        var frf = Vector<Complex>.Build.Dense((int)(Fs / 2 / df) + 1, Complex.One);
        Func<int, int, Vector<double>> sig = (n, off) => Tone(n, 440, 0.6, off) + Tone(n, 3000, 0.3, off);
        Vector<double> a = Filtering.FIRCustomFilter(sig(n1, 0), true, frf, df, Fs, order, -1);
        Vector<double> b = Filtering.FIRCustomFilter(sig(n2, n1), false, frf, df, Fs, order, -1);
        Filtering.DisposeFIRCustomFilter();
        Vector<double> y = Vector<double>.Build.DenseOfEnumerable(a.Concat(b));
        Assert.True((y - sig(y.Count, 0)).SubVector(order / 2, y.Count - order / 2).AbsoluteMaximum() < 1e-3);
    }

    [Fact]
    public void OverallLinearAveragesARecordShorterThanTheInterval()
    {
        // A 1 s interval at 2 kHz spans 2000 rows; a 500-row record of 0.5 gives its own RMS.
        var settings = new OverallSettings { FrequencySpan = 1000, AveragingInterval = 1, AveragingType = OverallAveragingTypes.Linear, AcousticWeightingType = AcousticWeightingTypes.Linear };
        var overall = new OverallProcessing(settings, 1);
        overall.OfflineProcessing(Matrix<double>.Build.Dense(500, 1, 0.5));
        Assert.Equal(0.5, overall.ResOverall[0], 9);
    }
}
