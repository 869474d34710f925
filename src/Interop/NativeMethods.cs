using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace IcarosUICore.Interop
{
    /// <summary>
    /// P/Invoke declarations for kernel32.dll.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// Returns the length copied without the terminating 0, the size needed when the buffer is
        /// too small, or 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint GetLongPathName(string lpszShortPath, StringBuilder lpszLongPath, uint cchBuffer);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint GetShortPathName(string lpszLongPath, StringBuilder lpszShortPath, uint cchBuffer);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Loads dllName from the "x64" or "x86" folder beside this assembly, whichever matches the
        /// bitness of the process. Returns IntPtr.Zero on failure; the last Win32 error says why.
        /// </summary>
        public static IntPtr LoadBitwiseDll(string dllName)
        {
            string folder = Path.GetDirectoryName(typeof(NativeMethods).Assembly.Location);
            return LoadLibrary(Path.Combine(folder, Environment.Is64BitProcess ? "x64" : "x86", dllName));
        }
    }
}
