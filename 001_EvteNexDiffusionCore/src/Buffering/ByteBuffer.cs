namespace EvteNex.DiffusionCore.Buffering
{
    /// <summary>
    /// The <see cref="ByteBufferBase"/> that messages and connections create.
    /// </summary>
    public class ByteBuffer : ByteBufferBase
    {
        /// <summary>
        /// An empty buffer that grows as it is written.
        /// </summary>
        public ByteBuffer() : this(0, true)
        {
        }

        /// <summary>
        /// A buffer of the given capacity whose limit is the capacity.
        /// </summary>
        public ByteBuffer(int capacity) : base(new byte[capacity], capacity)
        {
        }

        /// <summary>
        /// A buffer with room for <paramref name="capacity"/> bytes; when <paramref name="empty"/>
        /// it holds nothing yet (the limit is 0), otherwise its limit is the capacity.
        /// </summary>
        public ByteBuffer(int capacity, bool empty) : base(new byte[capacity], empty ? 0 : capacity)
        {
        }

        /// <summary>
        /// Wraps the bytes: position 0, limit their length.
        /// </summary>
        public ByteBuffer(byte[] bytes) : this(bytes, bytes.Length)
        {
        }

        /// <summary>
        /// Wraps the first <paramref name="length"/> bytes.
        /// </summary>
        public ByteBuffer(byte[] bytes, int length) : base(bytes, length)
        {
        }

        public static ByteBuffer Allocate(int capacity)
        {
            return new ByteBuffer(capacity);
        }
    }
}
