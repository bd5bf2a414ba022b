using System;
using System.Runtime.InteropServices;

namespace ZLibNet
{
    /// <summary>
    /// zlib's stream struct, laid out as the native z_stream of a 64-bit Linux build.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct z_stream
    {
        public IntPtr next_in;
        public uint avail_in;
        public nuint total_in;
        public IntPtr next_out;
        public uint avail_out;
        public nuint total_out;
        public IntPtr msg;
        public IntPtr state;
        public IntPtr zalloc;
        public IntPtr zfree;
        public IntPtr opaque;
        public int data_type;
        public nuint adler;
        public nuint reserved;

        /// <summary>
        /// Gets the text of zlib's last error message, or null when there is none.
        /// </summary>
        public string lasterrormsg
        {
            get { return Marshal.PtrToStringAnsi(this.msg); }
        }
    }

    /// <summary>
    /// The windowBits that select the stream format.
    /// </summary>
    internal enum ZLibOpenType
    {
        ZLib = 15,
    }

    /// <summary>
    /// zlib's flush values.
    /// </summary>
    internal enum ZLibFlush
    {
        Finish = 4,
    }
}
