/*
 * Declares Cdecl P/Invoke entry points into a native archive library: opening file streams,
 * opening zip, rar, 7z or tar archives over a stream handle, walking and seeking entries, reading
 * entry metadata, and uncompressing entry data into a caller's buffer. EnsureLoaded loads the DLL
 * through NativeMethods.LoadBitwiseDll so the imports can bind to it. Stream and archive handles
 * come back as IntPtr, and each kind has its own close call. PtrToUtf8 turns the name pointers the
 * library returns into managed strings.
 */
using IcarosUICore.Interop;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;


namespace IcarosUICore.Logic
{
    /// <summary>
    /// P/Invoke contract for libunarr-ics.dll.
    /// libunarr-ics.dll is loaded lazily via NativeMethods.LoadBitwiseDll.
    /// </summary>
    public static class Native
    {
        const string Lib = "libunarr-ics.dll";

        /// <summary>Loads the DLL once; later calls return immediately.</summary>
        static volatile bool loaded;
        /// <summary>
        /// Uses double-checked locking. The unlocked volatile read skips the lock once loading has
        /// succeeded. The second check inside the lock stops two threads that both saw false from
        /// loading the DLL twice.
        /// </summary>
        public static void EnsureLoaded()
        {
            if (loaded) return;
            lock (LoadLock)
            {
                if (loaded) return;
                // A zero handle means the load failed, and the last Win32 error is wrapped in the
                // exception. Because loaded stays false, a later call tries again.
                if (NativeMethods.LoadBitwiseDll(Lib) == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Failed to load " + Lib);
                // Set only after a successful load. The volatile write makes it visible to the
                // unlocked check at the top.
                loaded = true;
            }
        }

        /// <summary>
        /// Static readonly initializers run before EnsureLoaded can execute, so the lock object
        /// exists even though it is declared after the method.
        /// </summary>
        static readonly object LoadLock = new object();

        // ---- streams -------------------------------------------------------
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ar_open_file_w(
            [MarshalAs(UnmanagedType.LPWStr)] string path);

        /// <summary>
        /// Takes the path as a byte array instead of the UTF-16 string that ar_open_file_w
        /// marshals.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ar_open_file(byte[] utf8Path);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ar_close(IntPtr stream);

        // ---- archives ------------------------------------------------------
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ar_open_zip_archive(IntPtr stream, [MarshalAs(UnmanagedType.I1)] bool deflatedOnly);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ar_open_rar_archive(IntPtr stream);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ar_open_7z_archive(IntPtr stream);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ar_open_tar_archive(IntPtr stream);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ar_close_archive(IntPtr archive);

        /// <summary>
        /// The I1 attribute marshals the result as a one-byte bool rather than the default
        /// four-byte Win32 BOOL.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ar_parse_entry(IntPtr archive);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ar_parse_entry_at(IntPtr archive, long offset);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ar_at_eof(IntPtr archive);

        // ---- entry info ----------------------------------------------------
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ar_entry_get_name(IntPtr archive);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern long ar_entry_get_offset(IntPtr archive);

        /// <summary>
        /// UIntPtr matches a pointer-sized unsigned native value, so its width follows the process
        /// bitness.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern UIntPtr ar_entry_get_size(IntPtr archive);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern long ar_entry_get_filetime(IntPtr archive);

        // ---- extraction ----------------------------------------------------
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ar_entry_uncompress(IntPtr archive, byte[] buffer, UIntPtr count);

        // ---- helpers -------------------------------------------------------
        public static string PtrToUtf8(IntPtr p)
        {
            // A null pointer gives null, not an empty string.
            if (p == IntPtr.Zero) return null;
            // Counts bytes up to the first zero byte, so the native text must be zero-terminated.
            // For example, three characters plus the terminator give len 3.
            int len = 0;
            while (Marshal.ReadByte(p, len) != 0) len++;
            var bytes = new byte[len];
            Marshal.Copy(p, bytes, 0, len);
            // Decodes the copied bytes as UTF-8, so a multi-byte character takes up several of the
            // counted bytes.
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
