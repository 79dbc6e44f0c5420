using EvteNex.DiffusionCore.PropertyHandlers;

namespace EvteNex.DiffusionCore.Buffering
{
    /// <summary>
    /// Hands out the buffers that messages are built in. Buffers are not pooled: one handed back is
    /// simply left to the garbage collector, so a caller may keep using a buffer it shared.
    /// </summary>
    public static class ByteBufferFactory
    {
        /// <summary>
        /// A buffer with room for a message of the configured maximum size.
        /// </summary>
        public static ByteBuffer GetMessageByteBuffer()
        {
            return new ByteBuffer(APIProperties.GetMaximumMessageSize());
        }

        public static void ReturnByteBuffer(ByteBuffer buffer)
        {
        }
    }
}
