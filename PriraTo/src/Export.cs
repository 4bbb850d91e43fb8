/*
 * Writes named scalars, vectors and matrices of double, float or Complex to a binary file, one
 * variable per call. Each method builds a record in a MemoryStream and passes it to WriteFile,
 * which creates or appends to the file. A record holds five little-endian int32 values (0, rows,
 * columns, a flag of 0 for real and 1 for complex, and the name length), then the ASCII name, then
 * all values as doubles in column order. Array overloads wrap their input in MathNet dense vectors
 * or matrices and delegate to these methods. Every name passes through CheckName first.
 */
using System;
using System.IO;
using System.Text;
using System.Numerics;
using System.Text.RegularExpressions;
using MathNet.Numerics.LinearAlgebra;


namespace PriraTo
{
    internal static class Export
    {
        /// <summary>
        /// Characters that CheckName strips from variable names.
        /// </summary>
        private static string IllegalCharacters = @"[\\\:\;\+\.\s-\*/]";

        /// <summary>
        /// A vector is written as a column, with Count rows and 1 column; each float is widened to
        /// double.
        /// </summary>
        public static void MatlabBinaryArray(Vector<float> data, string name, string fileName, bool append)
        {
            name = CheckName(name);

            if (data == null)
                throw new ArgumentNullException("data");

            MemoryStream re = new MemoryStream();
            BinaryWriter fd = new BinaryWriter(re);
            fd.Write((int)0);
            fd.Write(data.Count);
            fd.Write((int)1);
            fd.Write((int)0);
            fd.Write(name.Length);
            ASCIIEncoding ae = new ASCIIEncoding();
            // ASCIIEncoding gives one byte per character and turns non-ASCII characters into '?',
            // so name.Length bytes cover the whole name.
            re.Write(ae.GetBytes(name), 0, name.Length);
            for (int i = 0; i < data.Count; i++)
                fd.Write((double)data[i]);
            WriteFile(re, fileName, append);
        }

        /// <summary>
        /// Copies the array into a dense vector and delegates to the overload above.
        /// </summary>
        public static void MatlabBinaryArray(float[] data, string name, string fileName, bool append)
        {
            MatlabBinaryArray(Vector<float>.Build.Dense(data), name, fileName, append);
        }

        public static void MatlabBinaryArray(Vector<double> data, string name, string fileName, bool append)
        {
            name = CheckName(name);

            if (data == null)
                throw new ArgumentNullException("data");

            MemoryStream re = new MemoryStream();
            BinaryWriter fd = new BinaryWriter(re);
            fd.Write((int)0);
            fd.Write(data.Count);
            fd.Write((int)1);
            fd.Write((int)0);
            fd.Write(name.Length);
            ASCIIEncoding ae = new ASCIIEncoding();
            re.Write(ae.GetBytes(name), 0, name.Length);
            for (int i = 0; i < data.Count; i++)
                fd.Write(data[i]);
            WriteFile(re, fileName, append);
        }

        public static void MatlabBinaryArray(double[] data, string name, string fileName, bool append)
        {
            MatlabBinaryArray(Vector<double>.Build.Dense(data), name, fileName, append);
        }

        /// <summary>
        /// A scalar is written as a 1×1 real record with the same header layout.
        /// </summary>
        public static void MatlabBinaryValue(double data, string name, string fileName, bool append)
        {
            name = CheckName(name);
            
            MemoryStream re = new MemoryStream();
            BinaryWriter fd = new BinaryWriter(re);
            fd.Write((int)0);
            fd.Write((int)1);
            fd.Write((int)1);
            fd.Write((int)0);
            fd.Write(name.Length);
            ASCIIEncoding ae = new ASCIIEncoding();
            re.Write(ae.GetBytes(name), 0, name.Length);
            fd.Write(data);
            WriteFile(re, fileName, append);
        }

        /// <summary>
        /// Elements are written column by column; for a 2×3 matrix the order is [0,0], [1,0],
        /// [0,1], [1,1], [0,2], [1,2].
        /// </summary>
        public static void MatlabBinaryMatrix(Matrix<double> data, string name, string fileName, bool append)
        {
            name = CheckName(name);

            if (data == null)
                throw new ArgumentNullException("data");

            MemoryStream ms = new MemoryStream();
            BinaryWriter fd = new BinaryWriter(ms);
            fd.Write((int)0);
            fd.Write(data.RowCount);
            fd.Write(data.ColumnCount);
            fd.Write((int)0);
            fd.Write(name.Length);
            ASCIIEncoding ae = new ASCIIEncoding();
            ms.Write(ae.GetBytes(name), 0, name.Length);
            for (int i = 0; i < data.ColumnCount; i++)
            {
                for (int j = 0; j < data.RowCount; j++)
                    fd.Write(data[j, i]);
            }            
            WriteFile(ms, fileName, append);
        }

        /// <summary>
        /// Same layout as the double overload, with each element widened to double.
        /// </summary>
        public static void MatlabBinaryMatrix(Matrix<float> data, string name, string fileName, bool append)
        {
            name = CheckName(name);

            if (data == null)
                throw new ArgumentNullException("data");

            MemoryStream ms = new MemoryStream();
            BinaryWriter fd = new BinaryWriter(ms);
            fd.Write((int)0);
            fd.Write(data.RowCount);
            fd.Write(data.ColumnCount);
            fd.Write((int)0);
            fd.Write(name.Length);
            ASCIIEncoding ae = new ASCIIEncoding();
            ms.Write(ae.GetBytes(name), 0, name.Length);
            for (int i = 0; i < data.ColumnCount; i++)
            {
                for (int j = 0; j < data.RowCount; j++)
                    fd.Write((double)(data[j, i]));
            }
            WriteFile(ms, fileName, append);
        }

        public static void MatlabBinaryMatrix(double[,] data, string name, string fileName, bool append)
        {
            MatlabBinaryMatrix(Matrix<double>.Build.DenseOfArray(data), name, fileName, append);
        }

        /// <summary>
        /// A flag of 1 marks complex data; all real parts are written first and then all imaginary
        /// parts, not interleaved.
        /// </summary>
        public static void MatlabBinaryArray(Vector<Complex> data, string name, string fileName, bool append)
        {
            name = CheckName(name);

            if (data == null)
                throw new ArgumentNullException("data");

            MemoryStream re = new MemoryStream();
            BinaryWriter fd = new BinaryWriter(re);
            fd.Write((int)0);
            fd.Write(data.Count);
            fd.Write((int)1);
            fd.Write((int)1);
            fd.Write(name.Length);
            ASCIIEncoding ae = new ASCIIEncoding();
            re.Write(ae.GetBytes(name), 0, name.Length);
            for (int i = 0; i < data.Count; i++)
            {
                fd.Write(data[i].Real);
            }
            for (int i = 0; i < data.Count; i++)
            {
                fd.Write(data[i].Imaginary);
            }
            WriteFile(re, fileName, append);
        }

        public static void MatlabBinaryArray(Complex[] data, string name, string fileName, bool append)
        {
            MatlabBinaryArray(Vector<Complex>.Build.Dense(data), name, fileName, append);
        }

        public static void MatlabBinaryValue(Complex data, string name, string fileName, bool append)
        {
            name = CheckName(name);

            MemoryStream re = new MemoryStream();
            BinaryWriter fd = new BinaryWriter(re);
            fd.Write((int)0);
            fd.Write((int)1);
            fd.Write((int)1);
            fd.Write((int)1);
            fd.Write(name.Length);
            ASCIIEncoding ae = new ASCIIEncoding();
            re.Write(ae.GetBytes(name), 0, name.Length);
            fd.Write(data.Real);
            fd.Write(data.Imaginary);
            WriteFile(re, fileName, append);
        }

        /// <summary>
        /// All real parts in column order come first, then the imaginary parts in the same order.
        /// </summary>
        public static void MatlabBinaryMatrix(Matrix<Complex> data, string name, string fileName, bool append)
        {
            name = CheckName(name);

            if (data == null)
                throw new ArgumentNullException("data");

            MemoryStream ms = new MemoryStream();
            BinaryWriter fd = new BinaryWriter(ms);
            fd.Write((int)0);
            fd.Write(data.RowCount);
            fd.Write(data.ColumnCount);
            fd.Write((int)1);
            fd.Write(name.Length);
            ASCIIEncoding ae = new ASCIIEncoding();
            ms.Write(ae.GetBytes(name), 0, name.Length);
            for (int i = 0; i < data.ColumnCount; i++)
            {
                for (int j = 0; j < data.RowCount; j++)
                    fd.Write(data[j, i].Real);
            }
            for (int i = 0; i < data.ColumnCount; i++)
            {
                for (int j = 0; j < data.RowCount; j++)
                    fd.Write(data[j, i].Imaginary);
            }
            WriteFile(ms, fileName, append);
        }

        public static void MatlabBinaryMatrix(Complex[,] data, string name, string fileName, bool append)
        {
            MatlabBinaryMatrix(Matrix<Complex>.Build.DenseOfArray(data), name, fileName, append);
        }

        /// <summary>
        /// Append places this record after those already in the file, so repeated calls build one
        /// file of several variables; otherwise the file is created or truncated. WriteTo copies
        /// the whole buffer whatever the stream's position, and the memory stream is closed
        /// afterwards.
        /// </summary>
        public static void WriteFile(MemoryStream st, string fileName, bool append)
        {
            FileMode mode;
            if (append)
                mode = FileMode.Append;
            else
                mode = FileMode.Create;

            using (FileStream fs = new FileStream(fileName, mode))
            {                
                st.WriteTo(fs);
                fs.Flush();
            }
            st.Close();
        }


        /// <summary>
        /// Variable name of one harmonic result (THD or Rub & Buzz): the channel name and the label
        /// before the unit in Comment2, e.g. "data_Input_Channel_1_Harmonic_2" or
        /// "data_Input_Channel_1_THD", so that each result of a channel keeps a name of its own.
        /// </summary>
        internal static string HarmonicVariableName(AutoSpectrumData data)
        {
            // Takes the text before the first '[', removes " Autospectrum - Power" and turns '&'
            // into "and"; with Name "Input Channel 1" and Comment2 "Rub & Buzz [dB]", label
            // becomes "Rub and Buzz ".
            string label = data.Comment2.Split('[')[0].Replace(" Autospectrum - Power", "").Replace("&", "and");
            // Trim drops the trailing space and the remaining spaces become underscores, which
            // gives "data_Input_Channel_1_Rub_and_Buzz" for the example above.
            return "data_" + (data.Name + " " + label).Trim().Replace(" ", "_");
        }

        /// <summary>
        /// Null or empty names, and names left empty once the illegal characters are removed,
        /// become "noname"; names are not made unique, so appending the same name twice writes two
        /// records with that name.
        /// </summary>
        private static string CheckName(string name)
        {
            if (String.IsNullOrEmpty(name))
                name = "noname";
            name = Regex.Replace(name, IllegalCharacters, String.Empty);
            if (name.Length < 1)
                name = "noname";
            return name;
        }

    }
}
