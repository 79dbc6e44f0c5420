/*
 * Declares the full contract for a connector that publishes events to the server over a TCP
 * socket, gathering the members that the socket handler, messaging connector and connection
 * handler each call on it. It inherits the base connector, messaging and server-event contracts.
 * It then adds connection state (client, stream, state, capabilities, credentials), the listener
 * collections that take callbacks, and the handshake and message-processing steps. The regions
 * name which collaborator needs each member. IEventPublisherListener is the obsolete callback
 * interface that gets connect, failure, disconnect and inbound-message notifications along with
 * the concrete connector.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvteNex.DiffusionCore.Connection.Connectors.EventPublisher
{
    /// <summary>
    /// IDiffusionMessagingConnector is listed both directly and through
    /// Interfaces.IDiffusionClientConnector, which already extends it; C# merges the repeated base,
    /// so one implementation serves both paths.
    /// </summary>
    public interface IDiffusionEventPublisherConnector
        :
        Interfaces.IDiffusionClientConnector, // Base connector interfaces
        IDiffusionMessagingConnector, // To support topic subscription and messaging
        Interfaces.IDiffusionClientEvents // Server events

    {

        #region Public Properties

        ConnectionCapabilities Capabilities
        {
            get;
            set;
        }

        /// <summary>
        /// These listeners take the four IEventPublisherListener callbacks; the setter allows the
        /// whole list to be replaced, not just added to.
        /// </summary>
        List<IEventPublisherListener> Listeners
        {
            get;
            set;
        }

        bool IsTopicAliasing
        {
            get;
            set;
        }

        Credentials Credentials
        {
            get;
            set;
        }

        /// <summary>
        /// A PowerCollections Bag keeps duplicates, so the same TopicListenerImpl added twice is
        /// held twice rather than collapsed.
        /// </summary>
        Wintellect.PowerCollections.Bag<Messaging.Topic.TopicListenerImpl> ActionListeners
        {
            get;
            set;
        }

        List<Interfaces.IServerConnectionListener> ServerConnectionListeners
        {
            get;
            set;
        }

        #endregion

        #region Properties required by IConnectorListener

        /// <summary>
        /// This must return the current server ping listener handling pings from the server if set, or null otherwise.
        /// </summary>
        EvteNex.DiffusionCore.Connection.Interfaces.IServerPingResponseListener PingListener { get; set; }

        Messaging.Ack.IServerAckListener AckListener { get; set; }

        long AckTimeout { get; set; }
        /// <summary>
        /// Read-only, unlike the other listener members, so it can only report state derived from
        /// elsewhere.
        /// </summary>
        bool HasDefaultListener { get; }

        #endregion

        #region Properties required by IDiffusionClientConnector, but not defined as Properties in the class
        bool CascadeTransports { get; set; }

        #endregion

        #region Properties required by ATPSocketClientHandler
        System.Net.Sockets.TcpClient TcpClient { get; set; }
        System.Net.Sockets.NetworkStream TcpStream { get; }
        /// <summary>
        /// Settable so that the socket handler can record state transitions such as Connected, Lost
        /// or ZeroBytesReceived.
        /// </summary>
        ServerConnectionState ConnectionState { get; set; }
        #endregion

        #region Properties required by DiffusionMessagingConnector
        string AdditionalRegistrationData { get; set; }

        #endregion

        #region Properties required by IMessageSource
        Messaging.Enums.MessageSourceType SourceType { get; }
        #endregion

        #region Methods required by ATPSocketClientHandler
        /// <summary>
        /// The handshake is split into get, verify and process steps so that a failed verification
        /// can stop before the response is processed.
        /// </summary>
        Buffering.ByteBuffer GetInitialResponse(Sockets.ClientSocket client);
        void ProcessInitialResponse(Buffering.ByteBuffer response);
        /// <summary>
        /// Parses one server message from the buffer, using the alias map to resolve aliased topic
        /// names, and returns it; the byte[] overload below returns nothing.
        /// </summary>
        Messaging.MessageImpl HandleBufferMessage(Buffering.ByteBuffer buffer, Messaging.Topic.TopicAliasMap topicAliasMap);
        void ServerConnected();
        void ServerConnectionAttemptFailed(Messaging.ServerClosedEventArgs args);
        void ServerDisconnected(Messaging.ServerClosedEventArgs args);
        bool HasTopicListeners();
        #endregion

        #region Public Methods

        void CreateSocket();

        /// <summary>
        /// For Connect("x"), C# overload resolution picks this overload over Connect(string, bool),
        /// because it needs no omitted optional parameters; Connect() with no arguments can only
        /// bind to the next one.
        /// </summary>
        void Connect(string clientId);

        void Connect(string data = null, bool async = true);
        #endregion

        #region Methods required by DiffusionMessagingConnector
        void CreateDiffusionConnection(string data, bool async = true);
        string DoHandshakeAndGetInitialResponse(Sockets.ClientSocket socket);
        void DoBufferUnpack(Buffering.ByteBuffer buffer);
        /// <summary>
        /// The ref string lets an implementation hand back a reason along with false; the string
        /// overload below gives only the bool.
        /// </summary>
        bool VerifyInitialResponse(Buffering.ByteBuffer response, ref string errorString);
        bool VerifyInitialResponse(String response);
        void ProcessInitialResponse(string response);
        void HandleBufferMessage(byte[] message);

        #endregion

        /// <summary>
        /// Two entry points for inbound data, one for raw bytes and one for an already wrapped
        /// ByteBuffer.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        void ProcessMessage(byte[] data);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        void ProcessMessage(EvteNex.DiffusionCore.Buffering.ByteBuffer buffer);

        void HandleConnect(System.Net.Sockets.SocketAsyncEventArgs args);

        void ServerRejectedCredentials(Messaging.ServerRejectedCredentialsEventArgs args);

        /// <summary>
        /// Because of params, callers may pass any number of registration fields, including none,
        /// which arrives as an empty array.
        /// </summary>
        Buffering.ByteBuffer WriteRegistrationHeader(byte type, Sockets.ClientSocket clientSocket, params String[] data);

        void WriteMessage(Messaging.IDataMessage message);

        void WriteBufferToChannel(EvteNex.DiffusionCore.Buffering.ByteBuffer buffer);

        #region Methods required by ConnectionHandler

        /// <summary>
        /// Separate callbacks let an implementation treat an orderly close differently from a lost
        /// connection.
        /// </summary>
        void ConnectionClosed();
        void ConnectionLost();

        #endregion

    }

    /// <summary>
    /// Interface for acting upon server connection events.
    /// </summary>
    /// <remarks>
    /// The new <see cref="T:UpdateControl">UpdateControl</see> feature should be used in preference.
    /// </remarks>
    [Obsolete("The new UpdateControl feature in the Unified API should be used in preference", false)]
    public interface IEventPublisherListener
    {


        /// <summary>
        /// Called when connection to a Diffusion server is successfully established.
        /// </summary>
        void ServerConnected(DiffusionEventPublisherConnector connector);

        /// <summary>
        /// Called when a connection to a Diffusion server attempt fails.
        /// </summary>
        void ServerConnectionFailed(DiffusionEventPublisherConnector connector, Messaging.ServerClosedEventArgs args);

        /// <summary>
        /// Called when an established connection to a Diffusion server is closed.
        /// </summary>
        void ServerDisconnected(DiffusionEventPublisherConnector connector, Messaging.ServerClosedEventArgs args);

        /// <summary>
        /// Called when any <see cref="Messaging.MessageImpl"/> is received from connected Diffusion server.
        /// </summary>
        void MessageFromServer(DiffusionEventPublisherConnector connector, Messaging.MessageImpl message);

    }
}
