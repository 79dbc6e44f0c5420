using System;
using System.Text;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Connection.Connectors;
using EvteNex.DiffusionCore.Messaging.Topic;

namespace EvteNex.DiffusionCore.BufferUnpacker
{
    /// <summary>
    /// Unpacks the body of an HTTP response sent with chunked transfer encoding: each chunk is its
    /// size in hex on a line of its own, the bytes, then CRLF. The chunk bytes joined together are
    /// a stream of length-prefixed messages, cut as <see cref="DiffusionBufferUnpacker"/> does.
    /// </summary>
    public class DiffusionChunkedBufferUnpacker : DiffusionBufferUnpacker
    {
        private readonly ByteBuffer theMessageBuffer = new ByteBuffer();

        public DiffusionChunkedBufferUnpacker(IDiffusionBufferMessageHandler handler, TopicAliasMap topicAliasMap)
            : base(handler, topicAliasMap)
        {
        }

        protected override void UnpackInput(int messageLengthSize)
        {
            int chunkLength;
            while ((chunkLength = NextChunkLength()) >= 0)
            {
                var chunk = new byte[chunkLength];
                InputBuffer.Get(chunk);
                theMessageBuffer.Put(chunk);
                InputBuffer.Position += 2;
            }
            theMessageBuffer.Flip();
            try
            {
                UnpackMessages(theMessageBuffer, messageLengthSize);
            }
            finally
            {
                theMessageBuffer.Compact();
            }
        }

        /// <summary>
        /// Reads the size line of the next chunk when all of the chunk and its CRLF have arrived,
        /// leaving the position on the chunk's first byte; otherwise gives -1 and leaves the
        /// position where it was.
        /// </summary>
        private int NextChunkLength()
        {
            int start = InputBuffer.Position;
            for (int i = start; i + 1 < InputBuffer.Limit; i++)
            {
                if (InputBuffer[i] == '\r' && InputBuffer[i + 1] == '\n')
                {
                    var line = new byte[i - start];
                    InputBuffer.Get(line);
                    int length = Convert.ToInt32(Encoding.ASCII.GetString(line).Trim(), 16);
                    if (InputBuffer.Remaining < length + 4)
                    {
                        InputBuffer.Position = start;
                        return -1;
                    }
                    InputBuffer.Position += 2;
                    return length;
                }
            }
            return -1;
        }
    }
}
