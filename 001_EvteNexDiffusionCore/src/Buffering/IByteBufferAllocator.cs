using System;

namespace EvteNex.DiffusionCore.Buffering
{
    /// <summary>
    /// Allocates and wraps byte buffers.
    /// </summary>
    public interface IByteBufferAllocator : IDisposable
    {
        /// <summary>
        /// Disposing the allocator may release pooled buffers, so stop using buffers from it before
        /// disposal.
        /// </summary>
        ByteBuffer Allocate(int capacity);

        /// <summary>
        /// setPosition and autoExpand control the wrapped buffer's start position and whether it
        /// may grow past src.
        /// </summary>
        ByteBuffer Wrap(byte[] src, bool setPosition, bool autoExpand);
    }
}
