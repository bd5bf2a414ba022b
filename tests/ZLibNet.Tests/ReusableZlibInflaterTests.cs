/*
 * Tests a reusable zlib inflater against streams made by the framework's ZLibStream. One instance
 * must inflate several streams in a row and keep working after a failed call and after a
 * compacting collection. It must read only the given source length and reject bad arguments or
 * malformed streams with a zero length. After disposal it must return false. Each test compresses
 * its input with Compress and compares destination[..length] with the original bytes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace ZLibNet.Tests
{
    public class ReusableZlibInflaterTests
    {
        private static readonly byte[] Text = Encoding.ASCII.GetBytes("one inflater, many streams, many streams");

        [Fact]
        public void InflatesOnlyTheGivenSourceLength()
        {
            byte[] z = Compress(Text);
            // The three extra zero bytes follow the stream but lie past z.Length, so success shows
            // that the inflater stops at sourceLength.
            byte[] source = new byte[z.Length + 3];
            z.CopyTo(source, 0);

            using (ReusableZlibInflater inflater = new ReusableZlibInflater())
            {
                byte[] destination = new byte[100];
                Assert.True(inflater.TryInflate(source, z.Length, destination, destination.Length, out int length));
                Assert.Equal(Text, destination[..length]);
            }
        }

        [Fact]
        public void ServesStreamsInARowAndRecoversFromAFailedCall()
        {
            byte[] corrupt = Compress(Text);
            // Byte 3 lies past the two-byte zlib header, so the header still parses and the
            // failure must come from the compressed data.
            corrupt[3] ^= 0xFF;

            using (ReusableZlibInflater inflater = new ReusableZlibInflater())
            {
                AssertInflates(inflater, Text);
                Assert.False(inflater.TryInflate(corrupt, corrupt.Length, new byte[100], 100, out _));
                AssertInflates(inflater, Encoding.ASCII.GetBytes("a second, shorter one"));
            }
        }

        [Fact]
        public void KeepsWorkingAfterACompactingCollection()
        {
            using (ReusableZlibInflater inflater = new ReusableZlibInflater())
            {
                AssertInflates(inflater, Text);
                // A forced, blocking, compacting gen-2 collection may move managed arrays; the
                // second inflate checks that the instance still works afterwards.
                GC.Collect(2, GCCollectionMode.Forced, true, true);
                AssertInflates(inflater, Text);
            }
        }

        [Fact]
        public void RejectsBadArgumentsAndBadStreams()
        {
            byte[] z = Compress(Text);
            byte[] trailing = new byte[z.Length + 1];
            z.CopyTo(trailing, 0);
            byte[] badHeader = (byte[])z.Clone();
            badHeader[0] = 0;
            byte[] room = new byte[Text.Length];

            using (ReusableZlibInflater inflater = new ReusableZlibInflater())
            {
                // Each rejection must return false and also set length to 0.
                void Rejects(byte[] source, int sourceLength, byte[] destination, int maxDestinationLength)
                {
                    Assert.False(inflater.TryInflate(source, sourceLength, destination, maxDestinationLength, out int length));
                    Assert.Equal(0, length);
                }

                Rejects(null, 0, room, room.Length);
                Rejects(z, -1, room, room.Length);
                Rejects(z, z.Length + 1, room, room.Length);
                Rejects(z, 0, room, room.Length);
                // Dropping the last byte truncates the trailer, and the trailing case below adds
                // one byte past the stream's end; both must fail.
                Rejects(z, z.Length - 1, room, room.Length);
                Rejects(trailing, trailing.Length, room, room.Length);
                Rejects(badHeader, badHeader.Length, room, room.Length);
                // Text is 40 bytes, so a limit of 39 leaves one byte too little room.
                Rejects(z, z.Length, room, room.Length - 1);
            }
        }

        [Fact]
        public void RefusesWorkAfterDispose()
        {
            byte[] z = Compress(Text);
            ReusableZlibInflater inflater = new ReusableZlibInflater();
            inflater.Dispose();

            Assert.False(inflater.TryInflate(z, z.Length, new byte[100], 100, out _));
            // A second Dispose must not throw.
            inflater.Dispose();
        }

        private static void AssertInflates(ReusableZlibInflater inflater, byte[] text)
        {
            byte[] z = Compress(text);
            byte[] destination = new byte[100];
            Assert.True(inflater.TryInflate(z, z.Length, destination, destination.Length, out int length));
            Assert.Equal(text, destination[..length]);
        }

        private static byte[] Compress(byte[] data)
        {
            MemoryStream output = new MemoryStream();
            // Disposing the ZLibStream writes the final block and trailer, and ToArray still works
            // on the closed MemoryStream.
            using (ZLibStream zlib = new ZLibStream(output, CompressionLevel.Optimal))
            {
                zlib.Write(data, 0, data.Length);
            }

            return output.ToArray();
        }
    }
}
