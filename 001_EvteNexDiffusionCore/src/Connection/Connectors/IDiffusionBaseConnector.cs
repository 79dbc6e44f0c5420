using System;
using System.Net.Security;
using System.Net.Sockets;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Connection.Interfaces;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Topic;

namespace EvteNex.DiffusionCore.Connection.Connectors
{
    /// <summary>
    /// Defines the core functionality of low-level Diffusion clients, including
    /// connection states, diffusion status events and credentials, support for publishing.
    /// High level (and opaque) APIs are build on this interface.
    /// </summary>
    public interface IDiffusionBaseConnector 
        :
        IDiffusionListenerBase // Base functionality required by low-level connectors (Server connection listeners and server ping listener)
    {

        #region Connection state

        /// <summary>
        /// Gets or sets the current <see cref="Credentials"/> that were used to connect to the server.
        /// </summary>
        Credentials Credentials
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the connection details.
        /// </summary>
        Interfaces.IConnectionDetails ConnectionDetails
        {
            get;
            set;
        }

        /// <summary>
        /// Read-only. It holds the details of the server actually in use, which may differ from
        /// ConnectionDetails after failover.
        /// </summary>
        IServerDetails ActiveServerDetails
        {
            get;
        }

        /// <summary>
        /// Gets or sets the size, in bytes, of the maximum size packet that can
        /// be sent.
        /// </summary>
        int MaxPacketSize
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the host name (sometime referred to as IP address) of the Diffusion server to connect to.
        /// </summary>
        String Host
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the port number of the Diffusion server to connect to.
        /// </summary>
        String Port
        {
            get;
            set;
        }

        #endregion


        #region Connection status and actions

        /// <summary>
        /// Read-only here, though implementations change it and raise callbacks when it does.
        /// </summary>
        bool IsConnected
        {
            get; // A read only characteristic - but the implementations will implement changing call backs
        }

        String ClientId
        {
            get;
        }

        ConnectionCapabilities Capabilities
        {
            get;
            set;
        }

        #region Publishing and connection operations
        /// <summary>
        /// Creates and sends a connection registration request to the server.
        /// </summary>
        void Connect();

        /// <summary>
        /// Connects with one handler each for success, failure, disconnection and received
        /// messages.
        /// </summary>
        void Connect(EventHandler<MessageEventArgs<TopicMessageImpl>> successEvent,
            EventHandler<ServerClosedEventArgs> failureEvent,
            EventHandler<ServerClosedEventArgs> disconnectedEvent,
            EventHandler<MessageEventArgs<TopicMessageImpl>> messageReceivedEvent);
        /// <summary>
        /// Attempts to reconnect after a connection loss. In order to do so, the existing
        /// client identifier has to be used, so that Diffusion sees the connection as a continuation.
        /// If it cannot an exception will be thrown.
        /// </summary>
        void Reconnect();

        #endregion

        /// <summary>
        /// Disconnects from the server.
        /// </summary>
        void Disconnect();

        #endregion
    }
    /// <summary>
    /// Manages the key messaging capabilities of low-level Diffusion clients, in combination with <seealso cref="IDiffusionBaseConnector"/>.
    /// High level (und opaque) APIs are build on this interface.
    /// </summary>
    public interface IDiffusionBufferMessageHandler
    {
        /// <summary>
        /// Handles a NetBuffer containing a receipt message from the server, and usually called
        /// internally within the <seealso cref="IDiffusionBaseConnector"/>.
        /// </summary>
        /// <param name="buffer">The NetBuffer positioned at the start of a serialized message from the server.</param>
        /// <param name="topicAliasMap">The alias map for the connection used to process topic aliasing.</param>
        /// <returns>A MessageImpl.</returns>
        MessageImpl HandleBufferMessage(ByteBuffer buffer, TopicAliasMap topicAliasMap);
    }
}
