// Stands in for the Hdf5DotNetTools package (HDF5 1.10 build, not served by any registry): a small
// replacement of the one member this project calls, Hdf5.WriteAttribute<T> for T = double or
// string, written for this project on the HDF.PInvoke stand-in.
using System;
using System.Runtime.InteropServices;
using System.Text;
using HDF.PInvoke;

namespace Hdf5DotNetTools
{
    public static class Hdf5
    {
        /// <summary>
        /// Writes a scalar attribute <paramref name="name"/> on the group <paramref name="groupId"/>,
        /// or, when <paramref name="datasetName"/> is given, on that object inside the group.
        /// A double is stored as a 64-bit float; a string (null = empty) as a fixed-length,
        /// null-terminated string, UTF-8 when it is not plain ASCII. Returns the H5Awrite status
        /// (negative on failure, e.g. when the attribute already exists).
        /// </summary>
        public static int WriteAttribute<T>(long groupId, string name, T value, string datasetName = null)
        {
            object v = value;
            string objName = string.IsNullOrEmpty(datasetName) ? "." : datasetName;
            long space = H5S.create(H5S.class_t.SCALAR);
            try
            {
                if (v is double d)
                    return Write(groupId, objName, name, H5T.NATIVE_DOUBLE, space, BitConverter.GetBytes(d));
                if (typeof(T) == typeof(string))
                {
                    string s = (string)v ?? "";
                    byte[] text = Encoding.UTF8.GetBytes(s);
                    byte[] bytes = new byte[text.Length + 1];          // trailing '\0'
                    Buffer.BlockCopy(text, 0, bytes, 0, text.Length);
                    long type = H5T.copy(H5T.C_S1);
                    try
                    {
                        H5T.set_size(type, new IntPtr(bytes.Length));
                        if (text.Length != s.Length) H5T.set_cset(type, H5T.cset_t.UTF8);
                        return Write(groupId, objName, name, type, space, bytes);
                    }
                    finally { H5T.close(type); }
                }
                throw new NotSupportedException("WriteAttribute: only double and string are supported, not " + typeof(T));
            }
            finally { H5S.close(space); }
        }

        private static int Write(long loc, string objName, string name, long type, long space, byte[] bytes)
        {
            long attr = H5A.create_by_name(loc, objName, name, type, space);
            if (attr < 0) return (int)attr;
            GCHandle h = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try { return H5A.write(attr, type, h.AddrOfPinnedObject()); }
            finally { h.Free(); H5A.close(attr); }
        }
    }
}
