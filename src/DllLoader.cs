using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ZLibNet
{
    /// <summary>
    /// Binds the zlibcore DllImport names to the machine's zlib.
    /// </summary>
    internal static class DllLoader
    {
        /// <summary>
        /// Makes zlibcore32.dll and zlibcore64.dll load libz.so.1; other names fall through.
        /// </summary>
        internal static void LoadCore()
        {
            NativeLibrary.SetDllImportResolver(typeof(DllLoader).Assembly, Resolve);
        }

        private static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            if (libraryName == "zlibcore32.dll" || libraryName == "zlibcore64.dll")
            {
                return NativeLibrary.Load("libz.so.1");
            }

            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Tells which of the zlibcore imports fits this process.
    /// </summary>
    internal static class ZLibDll
    {
        /// <summary>
        /// Gets a value indicating whether this is a 64-bit process.
        /// </summary>
        internal static bool Is64
        {
            get { return Environment.Is64BitProcess; }
        }
    }
}
