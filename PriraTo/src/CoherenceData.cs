/*
 * Holds one coherence curve, one real value per frequency bin, with a name and two comment fields,
 * and can copy the values into a dense Math.NET vector. The size constructor allocates zeroed
 * arrays, and the frequencies constructor allocates only the value array. The full constructor
 * stores the caller's arrays as given, so later changes to them show through. Size comes from the
 * constructor argument or from the frequency array's length.
 */
using System;

namespace PriraTo
{
    public class CoherenceData
    {
        public string Name { get; set; }
        public string Comment1 { get; set; }
        public string Comment2 { get; set; }
        public int Size { get; set; }
        public double[] Frequencies { get; set; }
        public double[] Value { get; set; }
        

        public CoherenceData()
        {
            Name = "";
            Comment1 = "";
            Comment2 = "";
            Size = 0;
            Frequencies = null;
            Value = null;
        }
        public CoherenceData(string name, int size)
        {
            Name = name;
            Comment1 = "";
            Comment2 = "";
            Size = size;
            Frequencies = new double[size];
            Value = new double[size];
        }
        public CoherenceData(string name, double[] frequencies)
        {
            Name = name;
            Comment1 = "";
            Comment2 = "";
            Frequencies = frequencies;
            // Reading frequencies.Length throws NullReferenceException when the array is null.
            Value = new double[frequencies.Length];
            Size = Frequencies.Length;
        }
        public CoherenceData(string name, double[] frequencies, double[] value)
        {
            Name = name;
            Comment1 = "";
            Comment2 = "";
            Frequencies = frequencies;
            Value = value;
            Size = Frequencies.Length;
        }
        /// <summary>
        /// Convert the coherence values to a Vector object
        /// </summary>
        /// <returns>Coherence Vector</returns>
        internal MathNet.Numerics.LinearAlgebra.Vector<double> ToVector()
        {
            // Reads Value up to Size rather than Value.Length, so a Value array shorter than Size
            // throws IndexOutOfRangeException.
            MathNet.Numerics.LinearAlgebra.Vector<double> VectorData = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(Size);
            for (int i = 0; i < Size; i++)
            {
                VectorData[i] = Value[i];
            }
            return VectorData;
        }

    }
}
