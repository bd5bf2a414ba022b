/*
 * Wraps one native zlib inflate state so that a series of independent buffers can be decompressed
 * without reinitializing it each time. The constructor sets the state up once. TryInflate resets
 * it, points it at the pinned caller arrays and runs a single finishing inflate call. Dispose or
 * the finalizer ends the state. CoreZLib routes each native call to a _64 or _32 import, chosen by
 * ZLibDll.Is64. Every call on an instance uses the same state and takes no lock, so calls on one
 * instance have to be serialized.
 */
using System;
using System.Runtime.InteropServices;

namespace ZLibNet
{
    /// <summary>
    /// Reusable zlib inflater that owns one native inflate state and services
    /// decompression requests by resetting that state between calls.
    /// </summary>
    public sealed class ReusableZlibInflater : IDisposable
    {
        /// <summary>
        /// The state lives in a pinned one-element array and is always passed by ref, so the GC never
        /// moves it and every native call finds it at the address that inflateInit2_ recorded.
        /// </summary>
        private readonly z_stream[] pinnedStream = GC.AllocateArray<z_stream>(1, pinned: true);
        /// <summary>
        /// Set only after inflateInit returns 0 and cleared by Dispose; while it is false,
        /// TryInflate returns false and Dispose skips inflateEnd.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// Returns a reference rather than a copy, so assignments such as stream.next_in write into
        /// the pinned element that native code reads.
        /// </summary>
        private ref z_stream stream
        {
            get { return ref this.pinnedStream[0]; }
        }

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <exception cref="ZLibException">The native zlib library reports an error.</exception>
        public ReusableZlibInflater()
        {
            int err = CoreZLib.inflateInit(ref this.stream, ZLibOpenType.ZLib);

            // Zero is zlib's success code; on failure initialized stays false, so the finalizer
            // later skips inflateEnd on a state that was never set up.
            if (err != 0)
            {
                throw new ZLibException(err, this.stream.lasterrormsg);
            }

            this.initialized = true;
        }

        /// <summary>
        /// Releases the native zlib state.
        /// </summary>
        ~ReusableZlibInflater()
        {
            // The native state is unmanaged, so it is still released here when a caller never
            // calls Dispose.
            this.Dispose(false);
        }

        /// <summary>
        /// Attempts to inflate the specified buffer into a caller-owned destination buffer.
        /// </summary>
        public bool TryInflate(byte[] source, int sourceLength, byte[] destination, int maxDestinationLength, out int destinationLength)
        {
            destinationLength = 0;

            // Bounding both lengths by their arrays keeps the uint casts below within the pinned
            // buffers; any failed check returns false with destinationLength left at 0 instead of
            // throwing.
            if (!this.initialized ||
                source == null ||
                destination == null ||
                sourceLength < 0 ||
                sourceLength > source.Length ||
                maxDestinationLength < 0 ||
                maxDestinationLength > destination.Length)
            {
                return false;
            }

            // Resetting clears the totals and position left by the previous call, so total_out
            // below counts only this call's output.
            if (CoreZLib.inflateReset(ref this.stream) != 0)
            {
                return false;
            }

            GCHandle sourceHandle = default(GCHandle);
            GCHandle destinationHandle = default(GCHandle);

            try
            {
                // Pinning holds both arrays at fixed addresses while the stream carries raw
                // pointers into them during the native call.
                sourceHandle = GCHandle.Alloc(source, GCHandleType.Pinned);
                destinationHandle = GCHandle.Alloc(destination, GCHandleType.Pinned);

                this.stream.next_in = sourceHandle.AddrOfPinnedObject();
                this.stream.avail_in = (uint)sourceLength;
                this.stream.next_out = destinationHandle.AddrOfPinnedObject();
                this.stream.avail_out = (uint)maxDestinationLength;

                int result = CoreZLib.inflate(ref this.stream, ZLibFlush.Finish);
                // With Finish, the whole input must decode in this one call, and 1 is zlib's
                // stream-end code. Leftover avail_in means bytes followed the end of the stream,
                // so that also fails. For example, 20 source bytes whose stream ends at byte 18
                // leave avail_in at 2 and return false.
                if (result != 1 || this.stream.avail_in != 0)
                {
                    return false;
                }

                // checked turns an out-of-range total into an OverflowException, which the catch
                // below converts to false.
                destinationLength = checked((int)this.stream.total_out);
                return destinationLength <= maxDestinationLength;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Each handle is freed only if it was allocated, which covers a failure between
                // the two Alloc calls.
                if (destinationHandle.IsAllocated)
                {
                    destinationHandle.Free();
                }

                if (sourceHandle.IsAllocated)
                {
                    sourceHandle.Free();
                }
            }
        }

        /// <summary>
        /// Releases the native zlib state.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // The native state has just been ended, so the finalizer has nothing left to release.
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls, and disposal after a failed constructor, do nothing.
            if (!this.initialized)
            {
                return;
            }

            CoreZLib.inflateEnd(ref this.stream);
            this.initialized = false;
        }
    }

    /// <summary>
    /// Each wrapper picks the _64 or _32 import by ZLibDll.Is64; both sets bind the same libz.so.1
    /// entry points with the same signatures.
    /// </summary>
    internal static class CoreZLib
    {
        [DllImport("libz.so.1", EntryPoint = "inflateInit2_", ExactSpelling = true, CharSet = CharSet.Ansi)]
        static extern int inflateInit2_32(ref z_stream strm, int windowBits, string version, int stream_size);

        [DllImport("libz.so.1", EntryPoint = "inflateInit2_", ExactSpelling = true, CharSet = CharSet.Ansi)]
        static extern int inflateInit2_64(ref z_stream strm, int windowBits, string version, int stream_size);

        [DllImport("libz.so.1", EntryPoint = "inflate", ExactSpelling = true)]
        static extern int inflate_32(ref z_stream strm, ZLibFlush flush);

        [DllImport("libz.so.1", EntryPoint = "inflate", ExactSpelling = true)]
        static extern int inflate_64(ref z_stream strm, ZLibFlush flush);

        [DllImport("libz.so.1", EntryPoint = "inflateEnd", ExactSpelling = true)]
        static extern int inflateEnd_32(ref z_stream strm);

        [DllImport("libz.so.1", EntryPoint = "inflateEnd", ExactSpelling = true)]
        static extern int inflateEnd_64(ref z_stream strm);

        [DllImport("libz.so.1", EntryPoint = "inflateReset", ExactSpelling = true)]
        static extern int inflateReset_32(ref z_stream strm);

        [DllImport("libz.so.1", EntryPoint = "inflateReset", ExactSpelling = true)]
        static extern int inflateReset_64(ref z_stream strm);

        internal static int inflateInit(ref z_stream strm, ZLibOpenType windowBits)
        {
            if (ZLibDll.Is64)
            {
                // inflateInit2_ receives the version string and the marshalled struct size so the
                // library can check that the managed z_stream layout matches what it expects.
                return inflateInit2_64(ref strm, (int)windowBits, "1.2.8.1", Marshal.SizeOf(typeof(z_stream)));
            }

            return inflateInit2_32(ref strm, (int)windowBits, "1.2.8.1", Marshal.SizeOf(typeof(z_stream)));
        }

        internal static int inflate(ref z_stream strm, ZLibFlush flush)
        {
            if (ZLibDll.Is64)
            {
                return inflate_64(ref strm, flush);
            }

            return inflate_32(ref strm, flush);
        }

        internal static int inflateEnd(ref z_stream strm)
        {
            if (ZLibDll.Is64)
            {
                return inflateEnd_64(ref strm);
            }

            return inflateEnd_32(ref strm);
        }

        internal static int inflateReset(ref z_stream strm)
        {
            if (ZLibDll.Is64)
            {
                return inflateReset_64(ref strm);
            }

            return inflateReset_32(ref strm);
        }
    }
}
