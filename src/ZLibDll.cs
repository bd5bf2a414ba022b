using System;

namespace ZLibNet
{
    /// <summary>
    /// Tells which of the CoreZLib imports fits this process.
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
