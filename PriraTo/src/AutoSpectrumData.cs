/*
 * Holds one real-valued amplitude spectrum with its frequency axis, a name and two free-text
 * comment fields, and can copy the amplitudes into a dense Math.NET vector. The constructors
 * differ in who supplies the arrays. The size form allocates zeroed arrays, the frequencies form
 * allocates only the amplitudes, and the three-argument form keeps the caller's arrays. Size is
 * set by the constructors and, being a plain auto-property, does not follow later changes to the
 * arrays.
 */
using System;

namespace PriraTo
{
    public class AutoSpectrumData
    {
        public string Name { get; set; }
        public string Comment1 { get; set; }
        public string Comment2 { get; set; }
        public int Size { get; set; }
        public double[] Frequencies { get; set; }
        public double[] Amplitude { get; set; }

        public AutoSpectrumData()
        {
            Name = "";
            Comment1 = "";
            Comment2 = "";
            Size = 0;
            Frequencies = null;
            Amplitude = null;
        }
        public AutoSpectrumData(string name, int size)
        {
            Name = name;
            Comment1 = "";
            Comment2 = "";
            Size = size;
            Frequencies = new double[size];
            Amplitude = new double[size];
        }
        public AutoSpectrumData(string name, double[] frequencies)
        {
            Name = name;
            Comment1 = "";
            Comment2 = "";
            Frequencies = frequencies;
            // A null frequencies array throws NullReferenceException here when its Length is read.
            Amplitude = new double[frequencies.Length];
            Size = Frequencies.Length;
        }
        public AutoSpectrumData(string name, double[] frequencies, double[] amplitude)
        {
            Name = name;
            Comment1 = "";
            Comment2 = "";
            Frequencies = frequencies;
            Amplitude = amplitude;
            // The amplitude array's length is not checked against Size, so a shorter array only
            // fails later when ToVector reads past its end.
            Size = Frequencies.Length;
        }

        /// <summary>
        /// Convert the amplitude spectrum to a Vector object
        /// </summary>
        /// <returns>Auto Spectrum Vector</returns>
        internal MathNet.Numerics.LinearAlgebra.Vector<double> ToVector()
        {
            // Copies the first Size amplitudes one by one. A Size larger than Amplitude.Length
            // throws IndexOutOfRangeException, and a Size of 0 gives an empty vector.
            MathNet.Numerics.LinearAlgebra.Vector<double> VectorData = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(Size);
            for (int i = 0; i < Size; i++)
            {
                VectorData[i] = Amplitude[i];
            }
            return VectorData;
        }
    }
}
