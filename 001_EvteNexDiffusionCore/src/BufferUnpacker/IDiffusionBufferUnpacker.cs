using EvteNex.DiffusionCore.Buffering;

namespace EvteNex.DiffusionCore.BufferUnpacker
{
    /// <summary>
    /// Unpacks messages from an input buffer.
    /// </summary>
    public interface IDiffusionBufferUnpacker
    {
        ByteBuffer InputBuffer
        {
            get;
            set;
        }

        /// <summary>
        /// messageLengthSize is the byte width of each message's length field. Use the width the
        /// transport uses, or the frames split at the wrong places.
        /// </summary>
        void Unpack(ByteBuffer buffer, int messageLengthSize);
    }
}
