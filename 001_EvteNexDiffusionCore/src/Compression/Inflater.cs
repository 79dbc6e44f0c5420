/*
 * Decompresses a byte array given to SetInput by reading it through SharpZipLib's
 * InflaterInputStream over a MemoryStream, so SetInput must come first for either Inflate
 * overload. DiffusionInflater copies a ByteBuffer's remaining bytes into SetInput, then inflates
 * into its maximum-message-size array.
 */
using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using EvteNex.DiffusionCore.Buffering;

namespace EvteNex.DiffusionCore.Compression
{
    internal class Inflater
    {
        private byte[] theInputBuffer;

        public void SetInput(byte[] buffer)
        {
            theInputBuffer = buffer;
        }

        public long Inflate(byte[] b)
        {
            var readBytes = 0;
            // An empty input returns zero without creating the stream; otherwise the result is the
            // count from one Read call, at most b.Length.
            if (theInputBuffer.Length > 0)
            {
                using (var ms = new MemoryStream(theInputBuffer))
                {
                    using (var infInputStream = new InflaterInputStream(ms))
                    {
                        readBytes = infInputStream.Read(b, 0, b.Length);
                    }
                }
            }
            return readBytes;
        }

        public long Inflate(ByteBuffer b)
        {
            var readBytes = 0;
            if (theInputBuffer.Length > 0)
            {
                using (var ms = new MemoryStream(theInputBuffer))
                {
                    using (var infInputStream = new InflaterInputStream(ms))
                    {
                        readBytes = infInputStream.Read(b.Bytes, 0, b.Length);
                    }
                }
            }
            return readBytes;
        }
    }
}
