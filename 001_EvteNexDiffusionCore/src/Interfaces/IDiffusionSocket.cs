using System;
using System.Net.Sockets;
using EvteNex.DiffusionCore.Buffering;

namespace EvteNex.DiffusionCore.Interfaces
{
    /// <summary>
    /// Exposes the raw network socket, which is marked obsolete.
    /// </summary>
    [Obsolete("The network socket will not be directly accessible in future versions.", false)]
    public interface IDiffusionSocket
    {
        /// <summary>
        /// Gives direct access to the underlying Socket. Anything done through it bypasses this
        /// wrapper.
        /// </summary>
        Socket RawSocket { get; }

        /// <summary>
        /// Initialises the underlying socket, in preparation for <see cref="Start"/>.
        /// </summary>
        void InitialiseSocket();

        /// <summary>
        /// Start the socket.
        /// </summary>
        /// <param name="async">If true, make the connection asynchronously.</param>
        void Start(bool async);

        /// <summary>
        /// Closes the socket. It is the counterpart of Start.
        /// </summary>
        void Close();

        /// <summary>
        /// Send the given data bytes to the server.
        /// </summary>
        /// <param name="bytes"></param>
        void SendBytes(byte[] bytes);

        /// <summary>
        /// Sends the contents of a ByteBuffer, the buffer counterpart of SendBytes.
        /// </summary>
        void SendBuffer (ByteBuffer buffer);
    }
}
