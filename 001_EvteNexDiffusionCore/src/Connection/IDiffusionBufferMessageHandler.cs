using EvteNex.DiffusionCore.Buffering;

namespace EvteNex.DiffusionCore.Connection
{
    /// <summary>
    /// Handles a buffer containing a message from the server.
    /// </summary>
    public interface IDiffusionBufferMessageHandler
    {
        void HandleBufferMessage(ByteBuffer buffer);
    }
}
