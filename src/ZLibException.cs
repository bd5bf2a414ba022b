using System;

namespace ZLibNet
{
    /// <summary>
    /// The exception thrown when the native zlib library reports an error.
    /// </summary>
    public sealed class ZLibException : Exception
    {
        /// <summary>
        /// Initializes a new instance with zlib's error code and message.
        /// </summary>
        public ZLibException(int errorCode, string message)
            : base("zlib error " + errorCode + ": " + message)
        {
        }
    }
}
