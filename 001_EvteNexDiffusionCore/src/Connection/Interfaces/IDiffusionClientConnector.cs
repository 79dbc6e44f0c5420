using System;
using System.Collections.Concurrent;
// Includes MT-safe list queue
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Ack;
using EvteNex.DiffusionCore.Messaging.Ping;
using EvteNex.DiffusionCore.Messaging.Enums;

namespace EvteNex.DiffusionCore.Connection.Interfaces
{
    /// <summary>
    /// Methods used by client-side connectors and connections to talk to Diffusion.
    /// </summary>
    public interface IDiffusionClientConnector
        : IDiffusionMessagingConnector
    {


        /// <summary>
        /// Time of the last traffic on the connection. It can be compared against a timeout to
        /// detect an idle link.
        /// </summary>
        DateTime LastInteraction { get; }

        #region Connection and disconnection

        /// <summary>
        /// Creates and sends a connection registration request to the <see cref="Messaging.Server.EndPoint"/> (server).
        /// </summary>
        /// <remarks>
        /// Often used with the Subscribe method call. In most cases it will not be necessary to call the
        /// <see cref="Connect"/> method before <see cref="Subscribe(TopicSet, Action{TopicMessageImpl})"/>, however 
        /// it is often the case that a failover situation exists (with URLs or Failover parameters stored in the 
        /// <see cref="IServerDetails">.ServerDetails.Url</see> property), and so this method can help kick off finding an available
        /// connection endpoint.
        /// </remarks>
        void Connect();

        /// <summary>
        /// See <see cref="IDiffusionClientConnector.Subscribe(TopicSet, Action{TopicMessageImpl})"/>
        /// </summary>
        /// <param name="topics">A <see cref="Messaging.Topic.TopicSet" />.</param>
        void Connect(params string[] topics);

        /// <summary>
        /// Helper method to perform a connection and a subscription in one shot.
        /// </summary>
        /// <param name="topics">A <see cref="Messaging.Topic.TopicSet" />.</param>
        void Connect(TopicSet topics);

        /// <summary>
        /// Carry out a reconnect sequence with a certain client id (prior to disconnection).
        /// </summary>
        /// <param name="clientId">The client id used before the disconnection.</param>
        void Reconnect(String clientId);

        /// <summary>
        /// Disconnects from the <see cref="Messaging.Server.EndPoint"/>, but first 'ceasing' all subscription data. 
        /// </summary>
        /// <remarks>
        /// This sends an <see cref="Messaging.Notify.TopicQuery">Control Interest</see> (cancel) message to the Server 
        /// and then issues the standard <see cref="Close"/> call.
        /// </remarks>
        /// <param name="notify">Determine whether to raise a Closed event.</param>
        /// <param name="serverState">The <see cref="ServerConnectionState">state</see> to use in the event.</param>
        void Disconnect(bool notify, ServerConnectionState serverState = ServerConnectionState.Closed);

        /// <summary>
        /// Safely closes the DiffusionClientConnection.
        /// </summary>
        /// <param name="notify">Determines whether to raise any events.</param>
        /// <param name="async">Whether to close asynchronously or not.</param>
        /// <param name="serverState">The <see cref="ServerConnectionState">state</see> to use in the event.</param>
        void Close(bool notify, bool async, ServerConnectionState serverState = ServerConnectionState.Closed);

        #endregion

        #region Connection setup and publishing

        #region Public Properties

        /// <summary>
        /// Read-only, so it is set by the connection itself, most likely during the handshake.
        /// </summary>
        int ServerProtocolVersion
        {
            get;
        }

        ClientTransportType TransportType
        {
            get;
        }


        /// <summary>
        /// Gets or sets the maximum packet size allowed in the byte buffer.
        /// </summary>
        int MaxPacketSize
        {
            // Messages larger than this cannot be buffered in one packet.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the properties describing the server to connect to.
        /// </summary>
        IServerDetails ServerDetails
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the host to connect to.
        /// </summary>
        string Host
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the port to connect to.
        /// </summary>
        string Port
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the client id. This is supplied by Diffusion when a connection is established.
        /// </summary>
        string ClientId
        {
            // Supplied by the server on connect. Keep it, because Reconnect needs it.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the <see cref="TopicSet"/> containing the names of all the topics
        /// subscribed to when the connection was established.
        /// </summary>
        Messaging.Topic.TopicSet Topics
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether this connection is currently active/connected.
        /// </summary>
        /// <remarks>
        /// Although this is a writeable property, it should only 
        /// be set internally by <see cref="DiffusionClientConnector">DiffusionClientConnector</see> 
        /// when connection status changes.
        /// </remarks>
        bool IsConnected
        {
            // Writable, but it should only be changed by the connector as the connection state
            // changes.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether the client has been told to automatically acknowledge at the client side.
        /// e.g. use  'acq_auto'.
        /// </summary>
        bool AutoClientAcqRequired
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether this connection has been reconnected.
        /// </summary>
        bool IsReconnected
        {
            get;
            set;
        }

        #endregion

        /// <summary>
        /// The alias map used to resolve topic aliases on this connection.
        /// </summary>
        TopicAliasMap TopicAliasMap
        {
            get;
        }
        #endregion

        #region Core Diffusion functionality

        #region Writing raw bytes into the connection

        /// <summary>
        /// Marks the <see cref="ClientSocket.WriteBuffer"/> as being in a 'beginning write' state,
        /// ready for writing a bulk group of messages.
        /// </summary>
        void BeginWrite();

        /// <summary>
        /// Marks the <see cref="ClientSocket.WriteBuffer"/> as being in an 'end write' state,
        /// and initiates the flushing to the write operation.
        /// </summary>
        void EndWrite();

        /// <summary>
        /// Wraps the byte[] into a NetBuffer and writes it into the underlying WriteBuffer.
        /// </summary>
        /// <param name="bytes">The byte array to write into the WriteBuffer.</param>
        void SendBytes(byte[] bytes);

        #endregion

        #region Topic interaction

        /// <summary>
        /// Called by the DiffusionServerMessageHandler when it detects a streamed topic message.
        /// </summary>
        /// <param name="message">The topic message parsed from the data.</param>
        void Send(Messaging.Topic.TopicMessageImpl message);

        /// <summary>
        /// The async flag chooses between writing in the background and writing on the caller's
        /// thread.
        /// </summary>
        void WriteMessage(MessageBase message, bool async);

        /// <summary>
        /// Initiates a subscription with the server.
        /// </summary>
        /// <param name="topics">The <see cref="TopicSet"/> of topics to subscribe to. For example, the topic "AAA/BBB"
        /// addresses topic BBB under domain AAA.</param>
        /// <param name="messageMethod">The <see cref="Action{TopicMessageImpl}"/> to call back when a message is received.</param>
        void Subscribe(TopicSet topics, System.Action<TopicMessageImpl> messageMethod);

        /// <summary>
        /// Sends a 'ping' message to the <see cref="Messaging.Server.EndPoint"/>.
        /// </summary>
        /// <param name="message">A <see cref="ServerPingMessageImpl"/> 
        /// containing the time the ping was sent.</param>
        void ServerPing(ServerPingMessageImpl message);

        /// <summary>
        /// Sends a fetch request to fetch a topic, and also meta data key/value mappings. The header data 
        /// is defined in the protocol spec and is of the form eg:- __meta__:view
        /// </summary>
        /// <param name="topics">A <see cref="TopicSet"/> of topics to fetch.</param>
        /// <param name="headers">The meta headers.</param>
        void Fetch(TopicSet topics, params String[] headers);

        /// <summary>
        /// Sends a fetch request to fetch a topic, and also meta data key/value mappings. The header data 
        /// is defined in the protocol spec and is of the form eg:- __meta__:view
        /// </summary>
        /// <param name="topic">A topic to fetch.</param>
        /// <param name="headers">The meta headers.</param>
        void Fetch(String topic, params String[] headers);
        #endregion

        #region TopicMessage Acknowledgement

        /// <summary>
        /// Acknowledges received ITL data.
        /// </summary>
        /// <param name="timeout">The timeout value to use.</param>
        void ServerItlAck(long timeout);

        /// <summary>
        /// Instructs the server to ack received delta.
        /// </summary>
        /// <param name="timeout">the ack timeout.</param>
        void ServerDeltaAck(long timeout);

        /// <summary>
        /// Acknowledges receipt of the <see cref="ITopicMessage"/>. 
        /// </summary>
        /// <param name="message">The <see cref="ITopicMessage"/> to 
        /// acknowledge.</param>
        /// <returns><c>true</c> if this method sent the acknowledgement to the connection owner; <c>false</c>
        /// otherwise.</returns>
        bool Acknowledge(ITopicMessage message);

        /// <summary>
        /// Sends a 'ping' response to the <see cref="Messaging.Server.EndPoint"/>.
        /// </summary>
        /// <param name="timeStamp">A time stamp used in the 'client ping response'.</param>
        void ClientPing(string timeStamp);
        #endregion
        #endregion

        #region Managing Topic Listeners

        /// <summary>
        /// The overloads differ only in how topics are given. With params and no topic names, the
        /// listener gets an empty array.
        /// </summary>
        void AddTopicListener(ITopicListener listener, TopicSet topics);

        void AddTopicListener(ITopicListener listener, params string[] topics);

        void AddTopicListener(TopicListenerImpl listener);

        /// <summary>
        /// Returns whether the listener was found and removed.
        /// </summary>
        bool RemoveTopicListener(ITopicListener listener);

        TopicListeners TopicListeners { get; }

        #endregion
    }
}
