// Stands in for the HDF.PInvoke package for HDF5 1.10 (not served by any registry): a small
// replacement of the members this project calls (H5, H5F, H5G, H5S, H5P, H5D, H5T), plus the
// attribute calls that the Hdf5DotNetTools stand-in needs (H5A, H5S.create, H5T.copy/set_size),
// written for this project. Each member is the HDF5 C function of the same name, called in
// Debian's libhdf5_serial.so.103 (found by soname, so on any architecture).
// hid_t = long, herr_t = int, hsize_t = ulong. Negative results mean failure, as in C.
using System;
using System.Runtime.InteropServices;

namespace HDF.PInvoke
{
    internal static class Lib
    {
        internal const string Name = "libhdf5_serial.so.103";

        [DllImport("libdl.so.2")] private static extern IntPtr dlopen(string file, int mode);
        [DllImport("libdl.so.2")] private static extern IntPtr dlsym(IntPtr handle, string symbol);
        private const int RTLD_NOW = 2;
        private static IntPtr handle;

        /// <summary>
        /// The value of one of the library's hid_t globals (H5T_NATIVE_FLOAT_g, ...). They hold -1
        /// until H5open, and a new id after each H5close/H5open, so they are read on every use.
        /// </summary>
        internal static long Global(string symbol)
        {
            H5.open();
            if (handle == IntPtr.Zero) handle = dlopen(Name, RTLD_NOW);
            IntPtr p = handle == IntPtr.Zero ? IntPtr.Zero : dlsym(handle, symbol);
            if (p == IntPtr.Zero) throw new EntryPointNotFoundException(symbol + " in " + Name);
            return Marshal.ReadInt64(p);
        }
    }

    public static class H5
    {
        [DllImport(Lib.Name, EntryPoint = "H5open")] public static extern int open();
        [DllImport(Lib.Name, EntryPoint = "H5close")] public static extern int close();
    }

    public static class H5F
    {
        public const uint ACC_TRUNC = 0x0002;

        [DllImport(Lib.Name, EntryPoint = "H5Fcreate")]
        private static extern long Create(string filename, uint flags, long create_plist, long access_plist);
        // The code joins paths with '\', a separator on Windows; libhdf5 here takes it literally
        // (MONO_IOMAP maps it only for managed file calls).
        public static long create(string filename, uint flags, long create_plist = H5P.DEFAULT, long access_plist = H5P.DEFAULT)
        {
            return Create(filename.Replace('\\', '/'), flags, create_plist, access_plist);
        }
        [DllImport(Lib.Name, EntryPoint = "H5Fclose")] public static extern int close(long file_id);
    }

    public static class H5G
    {
        [DllImport(Lib.Name, EntryPoint = "H5Gcreate2")]
        public static extern long create(long loc_id, string name, long lcpl_id = H5P.DEFAULT, long gcpl_id = H5P.DEFAULT, long gapl_id = H5P.DEFAULT);
        [DllImport(Lib.Name, EntryPoint = "H5Gclose")] public static extern int close(long group_id);
    }

    public static class H5S
    {
        public const long ALL = 0;
        public enum class_t { SCALAR = 0, SIMPLE = 1 }

        [DllImport(Lib.Name, EntryPoint = "H5Screate")] public static extern long create(class_t type);
        [DllImport(Lib.Name, EntryPoint = "H5Screate_simple")]
        public static extern long create_simple(int rank, ulong[] current_dims, ulong[] maximum_dims);
        [DllImport(Lib.Name, EntryPoint = "H5Sclose")] public static extern int close(long space_id);
    }

    public static class H5P
    {
        public const long DEFAULT = 0;
        public static long DATASET_CREATE => Lib.Global("H5P_CLS_DATASET_CREATE_ID_g");

        [DllImport(Lib.Name, EntryPoint = "H5Pcreate")] public static extern long create(long cls_id);
        [DllImport(Lib.Name, EntryPoint = "H5Pset_chunk")] public static extern int set_chunk(long plist_id, int ndims, ulong[] dim);
    }

    public static class H5D
    {
        [DllImport(Lib.Name, EntryPoint = "H5Dcreate2")]
        public static extern long create(long loc_id, string name, long type_id, long space_id,
            long lcpl_id = H5P.DEFAULT, long dcpl_id = H5P.DEFAULT, long dapl_id = H5P.DEFAULT);
        [DllImport(Lib.Name, EntryPoint = "H5Dwrite")]
        public static extern int write(long dset_id, long mem_type_id, long mem_space_id, long file_space_id, long plist_id, IntPtr buf);
        [DllImport(Lib.Name, EntryPoint = "H5Dclose")] public static extern int close(long dset_id);
    }

    public static class H5T
    {
        public enum cset_t { ASCII = 0, UTF8 = 1 }

        public static long NATIVE_FLOAT => Lib.Global("H5T_NATIVE_FLOAT_g");
        public static long NATIVE_DOUBLE => Lib.Global("H5T_NATIVE_DOUBLE_g");
        public static long C_S1 => Lib.Global("H5T_C_S1_g");

        [DllImport(Lib.Name, EntryPoint = "H5Tcopy")] public static extern long copy(long type_id);
        [DllImport(Lib.Name, EntryPoint = "H5Tset_size")] public static extern int set_size(long type_id, IntPtr size);
        [DllImport(Lib.Name, EntryPoint = "H5Tset_cset")] public static extern int set_cset(long type_id, cset_t cset);
        [DllImport(Lib.Name, EntryPoint = "H5Tclose")] public static extern int close(long type_id);
    }

    public static class H5A
    {
        /// <summary>Creates attribute <paramref name="attr_name"/> on the object <paramref name="obj_name"/> relative to <paramref name="loc_id"/> ("." = loc_id itself).</summary>
        [DllImport(Lib.Name, EntryPoint = "H5Acreate_by_name")]
        public static extern long create_by_name(long loc_id, string obj_name, string attr_name, long type_id, long space_id,
            long acpl_id = H5P.DEFAULT, long aapl_id = H5P.DEFAULT, long lapl_id = H5P.DEFAULT);
        [DllImport(Lib.Name, EntryPoint = "H5Awrite")] public static extern int write(long attr_id, long mem_type_id, IntPtr buf);
        [DllImport(Lib.Name, EntryPoint = "H5Aclose")] public static extern int close(long attr_id);
    }
}
