/*
 * Scans a binary file of back-to-back records and returns the data of the first record whose name
 * matches. Each record is a header of five 32-bit integers (type, rows, column, unknown, name
 * length), then the name characters, then rows doubles. Records with other names are skipped by
 * reading past their doubles.
 */
using MathNet.Numerics.LinearAlgebra;
using System.IO;

namespace PriraTo
{
    internal static class Import
    {
        public static Vector<double> MatlabBinaryArray(string name, string fileName)
        {
            Vector<double> result = null;
            FileStream fs = new FileStream(fileName, FileMode.Open);
            BinaryReader reader = new BinaryReader(fs);
            try
            {

            bool scanning = true;
            // The loop ends only on a match; if no record has the name, BinaryReader throws
            // EndOfStreamException at the end of the file.
            while (scanning)
            {
                int type = reader.ReadInt32();
                int rows = reader.ReadInt32();
                // The data length uses rows alone; column and unknown are read only to move past
                // the header.
                int column = reader.ReadInt32();
                int unknown = reader.ReadInt32();
                int nameLength = reader.ReadInt32();

                string tempName = "";
                for (int i = 0; i < nameLength; i++)
                {
                    // ReadChar uses BinaryReader's default UTF-8 decoding, so an ASCII name of
                    // length 3 takes 3 bytes.
                    tempName += reader.ReadChar().ToString();
                }

                if (tempName == name)
                {
                    // The vector length equals rows; for example, rows 4 reads four doubles, which
                    // is 32 bytes.
                    result = Vector<double>.Build.Dense(rows);

                    for (int i = 0; i < result.Count; i++)
                    {
                        result[i] = reader.ReadDouble();
                    }
                    scanning = false;
                }
                else
                {
                    for (int i = 0; i < rows; i++)
                    {
                        reader.ReadDouble();
                    }
                }
            }
            }
            finally
            {
                reader.Close();
                reader = null;

                fs.Close();
                fs = null;
            }

            return result;
        }
    }
}
