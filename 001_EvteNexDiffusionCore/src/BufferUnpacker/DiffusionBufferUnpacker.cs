using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Connection.Connectors;
using EvteNex.DiffusionCore.Messaging.Topic;

namespace EvteNex.DiffusionCore.BufferUnpacker
{
    /// <summary>
    /// Cuts a stream of length-prefixed messages into single messages. Each message starts with its
    /// total length, prefix included, in big-endian order; a message not yet complete is kept in
    /// <see cref="InputBuffer"/> until the rest of it arrives.
    /// </summary>
    public class DiffusionBufferUnpacker : IDiffusionBufferUnpacker
    {
        protected readonly IDiffusionBufferMessageHandler theHandler;
        protected readonly TopicAliasMap theTopicAliasMap;

        public DiffusionBufferUnpacker(IDiffusionBufferMessageHandler handler, TopicAliasMap topicAliasMap)
        {
            theHandler = handler;
            theTopicAliasMap = topicAliasMap;
            InputBuffer = new ByteBuffer();
        }

        /// <summary>
        /// The bytes received and not yet handed on, ready for more to be written after them.
        /// </summary>
        public ByteBuffer InputBuffer { get; set; }

        /// <summary>
        /// Takes the buffer's remaining bytes, which leaves it empty and ready to be filled again,
        /// and hands each whole message to the handler in a buffer of its own.
        /// </summary>
        public void Unpack(ByteBuffer buffer, int messageLengthSize)
        {
            InputBuffer.Put(buffer);
            buffer.Clear();
            InputBuffer.Flip();
            try
            {
                UnpackInput(messageLengthSize);
            }
            finally
            {
                InputBuffer.Compact();
            }
        }

        /// <summary>
        /// Hands on what is whole in <see cref="InputBuffer"/>, read from its position, and leaves
        /// the position on what remains.
        /// </summary>
        protected virtual void UnpackInput(int messageLengthSize)
        {
            UnpackMessages(InputBuffer, messageLengthSize);
        }

        /// <summary>
        /// Hands on every whole message from the position of the buffer, leaving the position on
        /// the first byte of the part of a message that remains.
        /// </summary>
        protected void UnpackMessages(ByteBuffer input, int messageLengthSize)
        {
            while (input.Remaining >= messageLengthSize)
            {
                int length = ReadLength(input, input.Position, messageLengthSize);
                if (length < messageLengthSize + 2)
                {
                    throw new BufferUnderflowException("Invalid message length " + length);
                }
                if (input.Remaining < length)
                {
                    return;
                }
                var message = new byte[length];
                input.Get(message);
                theHandler.HandleBufferMessage(new ByteBuffer(message), theTopicAliasMap);
            }
        }

        private static int ReadLength(ByteBuffer input, int index, int messageLengthSize)
        {
            switch (messageLengthSize)
            {
                case 1:
                    return input.Get(index);
                case 2:
                    return input.GetInt16(index);
                default:
                    return input.GetInt32(index);
            }
        }
    }
}
