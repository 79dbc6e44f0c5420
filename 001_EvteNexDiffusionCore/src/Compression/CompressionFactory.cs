using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Messaging;
using ICSharpCode.SharpZipLib.Zip.Compression;

namespace EvteNex.DiffusionCore.Compression
{
    /// <summary>
    /// Compresses and decompresses the remaining bytes of a buffer onto another, in the zlib format
    /// the message compressor writes.
    /// </summary>
    public static class CompressionFactory
    {
        public static void Inflate(ByteBuffer input, ByteBuffer output)
        {
            new DiffusionInflater().Inflate(input, output);
        }

        /// <summary>
        /// Throws <see cref="NotCompressedException"/> when compressing would not make the bytes
        /// smaller, leaving the output as it was.
        /// </summary>
        public static void Deflate(ByteBuffer input, ByteBuffer output)
        {
            var data = MessageUtils.GetRemaining(input);
            var deflater = new Deflater();
            deflater.SetInput(data);
            deflater.Finish();
            var compressed = new byte[data.Length];
            int length = deflater.Deflate(compressed);
            if (!deflater.IsFinished || length >= data.Length)
            {
                throw new NotCompressedException();
            }
            output.Put(compressed, 0, length);
        }
    }
}
