using EvteNex.DiffusionCore.Buffering;

namespace EvteNex.DiffusionCore.Messaging
{
    /// <summary>
    /// Defines a low level Client API connection. This interface provides methods for the management of handshake, ping and close requests.
    /// </summary>
    public interface IClientConnection
    {

        /// <summary>
        /// The <see cref="clientId"/> of this client connection.
        /// </summary>
        string ClientId { get; set; }

        /// <summary>
        /// The client type for this client connection. It identifies the type of client connection. For example in the case of a Topic Client connection, <see cref="ClientType"/> will identify it as a dotnet_api client.
        /// </summary>
        string ClientType { get; }
       
        /// <summary>
        /// Whether the connection is currently open.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Request function to send the client a <see cref="PingMessage"/>. Used to provide an indication of connectivity.
        /// </summary>
        /// <returns><code>true</code> if the ping was sent successfully, <code>false</code> if the ping could not be sent.</returns>
        bool Ping ();

        /// <summary>
        ///  Closes this client connection.
        /// </summary>
        /// <returns><code>true</code> if the close was successful, <code>false</code> if the close was unsuccessful.</returns>
        bool Close ();

        /// <summary>
        /// Unpacks a message from the given buffer.
        /// </summary>
        void UnpackMessage (ByteBuffer buffer);

    }
}
