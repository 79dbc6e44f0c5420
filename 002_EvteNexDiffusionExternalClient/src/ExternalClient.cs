using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using EvteNex.DiffusionCore;
using EvteNex.DiffusionCore.Connection;
using EvteNex.DiffusionCore.Connection.Connectors;
using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Service;
using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Notify;
using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Paging;
using EvteNex.DiffusionCore.Connection.Interfaces;
using EvteNex.DiffusionCore.Connection.Services;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Logging;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Ack;
using EvteNex.DiffusionCore.Messaging.Ping;
using EvteNex.DiffusionCore.Messaging.Services;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionCore.PropertyHandlers;
using Wintellect.PowerCollections;

using IDiffusionTopicConnector = EvteNex.DiffusionCore.Connection.IDiffusionTopicConnector;
using ConnectionProtocol = EvteNex.DiffusionCore.Connection.Connectors.ConnectionProtocol;

namespace EvteNex.DiffusionExternalClient
{
    /// <summary>
    /// This connector is to be used with Production class libraries.
    /// </summary>
    public class ExternalClient : IDiffusionTopicConnector, ITimedMessageSender, IDiffusionPingService
    {
        /// <summary>
        /// A live view of the queued listener and topic-set pairs. It includes duplicate pairs.
        /// </summary>
        public ICollection<KeyValuePair<ITopicListener, TopicSet>> TopicListeners { get { return theTopicListeners.KeyValuePairs; } }
        /// <summary>
        /// A Bag, so the same listener object may be queued more than once.
        /// </summary>
        private readonly Bag<TopicListenerImpl> theActionListeners = new Bag<TopicListenerImpl>();
        /// <summary>
        /// Constructed with true so one listener can hold several TopicSets, including equal ones;
        /// each Add keeps another entry rather than replacing the last.
        /// </summary>
        private readonly MultiDictionary<ITopicListener, TopicSet> theTopicListeners = new MultiDictionary<ITopicListener, TopicSet>(true);

        private string theClientId;
        private DiffusionConnectionService<ExternalClient> theConnectionService;
        private ConnectionCapabilities theConnectionCapabilities;
        /// <summary>
        /// Null when either the service or its transport is missing. Most members below test this
        /// before touching the transport.
        /// </summary>
        private IDiffusionClientConnector ActiveTransport { get { return ConnectionService != null && ConnectionService.ActiveTransport != null ? ConnectionService.ActiveTransport : null; }}

        /// <summary>
        /// Gets a new instance of the DiffusionConnectionService if there is not one already active.
        /// </summary>
        public DiffusionConnectionService<ExternalClient> ConnectionService { get { return theConnectionService ?? (theConnectionService = new DiffusionConnectionService<ExternalClient>(this)); } }
        public static int ProtocolVersion { get { return ConnectionProtocol.protocolVersion; } }
        /// <summary>
        /// Gives -1 when there is no live transport, so version checks against it fail while
        /// disconnected.
        /// </summary>
        public int ServerProtocolVersion { get { return ActiveTransport != null && IsConnected ? ActiveTransport.ServerProtocolVersion : -1; } }
        /// <summary>
        /// Gives NONE when no transport is chosen.
        /// </summary>
        public string TransportType { get { return (this.ActiveTransport == null ? ClientTransportType.NONE : this.ActiveTransport.TransportType).ToString(); } }
        /// <summary>
        /// Returns a fixed text in place of an id when no transport is chosen.
        /// </summary>
        public string ClientId { get { return ActiveTransport == null ? "Not connected" : ActiveTransport.ClientId; } }
        public ConnectionCapabilities Capabilities
        {
            get { return theConnectionCapabilities; }
            set
            {
                theConnectionCapabilities = value;
                // Every new value is pushed straight into the service. The default constructor
                // relies on this to configure the service it creates.
                ConnectionService.Capabilities = theConnectionCapabilities;
            }
        }

        /// <summary>
        /// Set the credentials when using username/password authentication.
        /// If setting the credentials whilst connected, then the server must be a version greater than 2.0.
        /// </summary>
        public Credentials Credentials
        {
            // Read from the active server's details. Returns null before a transport exists, even
            // if credentials were set through the setter.
            get { return ActiveTransport == null ? null : ActiveTransport.ServerDetails.Credentials; }
            set
            {
                // The new credentials are stored first. They are kept for the next connect even if
                // the version check below throws.
                ConnectionService.SetCredentials(value);
                if (value != null && IsConnected && ActiveTransport != null)
                {
                    // Live credential changes need server protocol version 2 or above. While
                    // disconnected, nothing is sent and only the stored value changes.
                    if (ActiveTransport.ServerProtocolVersion < 2)
                    {
                        throw new DiffusionAPIException("Server does not support change of credentials whilst connected.");
                    }
                    ActiveTransport.WriteMessage(new CredentialsMessage(value), true);
                }
            }
        }

        public IConnectionDetails ConnectionDetails { get { return ConnectionService.ConnectionDetails; } set { ConnectionService.SetConnectionDetails(value); } }
        public event EventHandler<MessageEventArgs<TopicMessageImpl>> TopicMessageReceived { add { ConnectionService.TopicMessageReceived += value; } remove { ConnectionService.TopicMessageReceived -= value; } }
        public event EventHandler<MessageEventArgs<TopicStatusMessage>> TopicStatusChanged { add { ConnectionService.TopicStatusChanged += value; } remove { ConnectionService.TopicStatusChanged -= value; } }
        public event EventHandler<MessageEventArgs<ClientPingMessageImpl>> ServerPingReceived { add { ConnectionService.ServerPingReceived += value; } remove { ConnectionService.ServerPingReceived -= value; } }
        public event EventHandler<MessageEventArgs<ServerPingMessageImpl>> PingResponseReceived { add { ConnectionService.PingResponseReceived += value; } remove { ConnectionService.PingResponseReceived -= value; } }
        public event EventHandler<MessageEventArgs<CredentialsRejectedMessage>> CredentialsRejectedReceived { add { ConnectionService.CredentialsRejectedReceived += value; } remove { ConnectionService.CredentialsRejectedReceived -= value; } }
        public event EventHandler<ServerClosedEventArgs> DiffusionServerConnectionAttemptFailed { add { ConnectionService.DiffusionServerConnectionAttemptFailed += value; } remove { ConnectionService.DiffusionServerConnectionAttemptFailed -= value; } }
        public event EventHandler<MessageEventArgs<TopicMessageImpl>> DiffusionServerConnected { add { ConnectionService.DiffusionServerConnected += value; } remove { ConnectionService.DiffusionServerConnected -= value; } }
        public event EventHandler<ServerClosedEventArgs> DiffusionServerDisconnected { add { ConnectionService.DiffusionServerDisconnected += value; } remove { ConnectionService.DiffusionServerDisconnected -= value; } }
        public event EventHandler<ServerRejectedCredentialsEventArgs> DiffusionServerCredentialsRejected { add { ConnectionService.DiffusionServerCredentialsRejected += value; } remove { ConnectionService.DiffusionServerCredentialsRejected -= value; } }
        public event EventHandler<MessageEventArgs<TopicMessageImpl>> MessageAcknowledged { add { ConnectionService.MessageAcknowledged += value; } remove { ConnectionService.MessageAcknowledged -= value; } }
        public event EventHandler<MessageEventArgs<TopicMessageImpl>> MessageNotAcknowledged { add { ConnectionService.MessageNotAcknowledged += value; } remove { ConnectionService.MessageNotAcknowledged -= value; } }
        public event EventHandler<EventArgs> ConnectionServiceStopped { add { ConnectionService.ConnectionServiceStopped += value; } remove { ConnectionService.ConnectionServiceStopped -= value; } }
        public event EventHandler<EventArgs> ConnectionSequenceExhausted { add { ConnectionService.ConnectionSequenceExhausted += value; } remove { ConnectionService.ConnectionSequenceExhausted -= value; } }

        public event EventHandler<ServerDetailsEventArgs> ConnectionDetailsAcquired { add { theConnectionService.ConnectionDetailsAcquired += value; } remove { ConnectionService.ConnectionDetailsAcquired -= value; } }
        
        public long AckTimeout { get { return ConnectionService.AckTimeout; } set { ConnectionService.SetAckTimeout(value); } }
        public bool IsAutoAcknowledging { get { return ConnectionService.IsAutoAcknowledging; } set { ConnectionService.SetAutoAcknowledging(value); } }
        public IDiffusionTopicConnector TopicConnector { get { return this; } }
        public IServerDetails ActiveServerDetails { get { return ConnectionService.ActiveServerDetails; } }
        /// <summary>
        /// Sets the maximum size of packet to send to Diffusion.
        /// If set to zero or less, then infinite packet sizes are allowed.
        /// </summary>
        public int MaxPacketSize { get { return ConnectionService.MaxPacketSize; } set { ConnectionService.SetMaximumPacketSize(value); } }
        [Obsolete("This property has been deprecated.  Please use the ServerDetails class (and its derivatives) instead.", true)]
        public string Host { get; set; }
        [Obsolete("This property has been deprecated.  Please use the ServerDetails class (and its derivatives) instead.", true)]
        public string Port { get; set; }

        /// <summary>
        /// Last interaction with Diffusion.  Includes sending and receiving. Gives the default
        /// DateTime, as a transport does before its first interaction, when no transport is chosen.
        /// </summary>
        public DateTime LastInteraction { get { return ActiveTransport == null ? default(DateTime) : ActiveTransport.LastInteraction; } }

        /// <summary>
        /// True only when a transport exists and reports itself connected.
        /// </summary>
        public bool IsConnected { get { return ActiveTransport != null && ActiveTransport.IsConnected; } }

        /// <summary>
        /// Gets a copy of the collection of server connection listeners for this connector.
        /// </summary>
        public ReadOnlyCollection<IServerConnectionListener> ServerConnectionListeners { get { return ConnectionService.ServerConnectionListeners; } }

        /// <summary>
        /// Gets the ping listener associated with this connector.
        /// </summary>
        public IServerPingResponseListener PingListener { get { return ConnectionService.PingListener; } set { ConnectionService.SetPingListener(value); } }

        /// <summary>
        /// Gets the acknowledgement listener associated with this connector.
        /// </summary>
        public IServerAckListener AckListener { get { return ConnectionService.AckListener; } set { ConnectionService.SetAckListener(value); } }

        public bool RestoreState { get { return theConnectionService.RestoreState; } set { ConnectionService.RestoreState = value; } }

        /// <summary>
        /// Connect to a Diffusion server using the parameters contained within the Configuration class.
        /// </summary>
        public void Connect()
        {
            LogService.Info("");

            // Exceptions from connecting are logged, not thrown. Callers learn the outcome only
            // through the connection events and listeners.
            try
            {
                PreConnectionInitialise();
                ConnectionService.Connect();
            }
            catch (Exception e)
            {
                LogService.Error(e);
            }
        }

        /// <summary>
        /// Connect to a Diffusion server using the parameters contained within the Configuration class, registering the four specified event handlers with the appropriate events.
        /// The event handlers will be added and will not replace any existing event handlers registered with the events.
        /// Null can be passed to any of the event handlers if you do not wish to register one for a particular event.
        /// </summary>
        /// <param name="successEvent">Success event.</param>
        /// <param name="failureEvent">Failure event.</param>
        /// <param name="disconnectedEvent">Disconnected event.</param>
        /// <param name="messageReceivedEvent">Topic data event.</param>
        public void Connect(EventHandler<MessageEventArgs<TopicMessageImpl>> successEvent, EventHandler<ServerClosedEventArgs> failureEvent, EventHandler<ServerClosedEventArgs> disconnectedEvent, EventHandler<MessageEventArgs<TopicMessageImpl>> messageReceivedEvent)
        {
            // Add the handlers to the events
            if (successEvent != null) DiffusionServerConnected += successEvent;
            // Handlers are added with +=, so repeat calls stack duplicates and each fires once per
            // registration.
            if (failureEvent != null) DiffusionServerConnectionAttemptFailed += failureEvent;
            if (disconnectedEvent != null) DiffusionServerDisconnected += disconnectedEvent;
            if (messageReceivedEvent != null) TopicMessageReceived += messageReceivedEvent;

            Connect();
        }

        /// <summary>
        /// Reconnects to the last successful endpoint connected to.
        /// Will restore all state, ready for use by the client.
        /// </summary>
        public void Reconnect()
        {
            LogService.Info("Reconnecting...");

            // A transport may not yet be chosen, for example after a fresh start, so the service
            // is asked to pick one before the checks below.
            if (ActiveTransport == null)
            {
                ConnectionService.SetActiveTransport();
            }
            // If account for situation where reconnect called, but client is old and already connected.
            if (IsConnected || ActiveTransport == null) return;

            // Turned on before reconnecting so the service restores subscriptions and listeners
            // once the link is back.
            ConnectionService.RestoreState = true;
            // Event wiring must be in place before the transport reconnects, or early events from
            // the server would have no handler.
            ConnectionService.SubscribeToExternalEvents();
            // Sends the id recorded by the connected handler in the constructor. If this client
            // has never connected, null is passed.
            ActiveTransport.Reconnect(theClientId);
        }

        /// <summary>
        /// Creates a new ServiceHandler instance.
        /// </summary>
        /// <param name="message">
        /// Message to specify ServicedTopic
        /// </param>
        /// <param name="listener">
        /// The listener that will recieve service requests.
        /// </param>
        /// <returns>
        /// The created ServiceHandler instance.
        /// </returns>
        public IServiceTopicHandler CreateServiceTopicHandler(ITopicMessage message, IServiceTopicListener listener)
        {
            // The server must speak at least this client's own protocol version. While
            // disconnected ServerProtocolVersion is -1, so this always throws then.
            if (ServerProtocolVersion < ConnectionProtocol.protocolVersion)
            {
                throw new DiffusionAPIException(String.Format(CultureInfo.InvariantCulture, "This feature is not available on a Diffusion server of version '{0}'.", ServerProtocolVersion));
            }

            // The current transport is passed in. When it is null, what happens is left to the
            // service.
            return ConnectionService.CreateServiceTopicHandler(ActiveTransport, message, listener);
        }

        /// <summary>
        /// Creates a PagedTopicHandler instance.
        /// </summary>
        /// <returns>
        /// IPagedTopicHandler instance.
        /// </returns>
        public IPagedTopicHandler CreatePagedTopicHandler(ITopicMessage message, IPagedTopicListener listener)
        {
            // Same rule as for service handlers: throws when disconnected or when the server's
            // protocol is older than the client's.
            if (ServerProtocolVersion < ConnectionProtocol.protocolVersion)
            {
                throw new DiffusionAPIException(String.Format(CultureInfo.InvariantCulture, "This feature is not available on a Diffusion server of version '{0}'.", ServerProtocolVersion));
            }

            return ConnectionService.CreatePagedTopicHandler(message, listener);
        }

        /// <summary>
        /// Creates a new TopicNotifyTopicHandler instance.
        /// </summary>
        /// <returns>
        /// The ITopicNotifyTopicHandler created instance.
        /// </returns>
        public ITopicNotifyTopicHandler CreateTopicNotifyTopicHandler(ITopicMessage message, ITopicNotifyTopicListener listener)
        {
            // Unlike the service and paging handlers, there is no server version check here, and
            // the transport may be null.
            return ConnectionService.CreateTopicNotifyTopicHandler(ActiveTransport, message, listener);
        }

        /// <summary>
        /// Disconnect from the Diffusion server.
        /// </summary>
        [Obsolete("This method has been deprecated.  Please use the 'Close' method instead.", false)]
        public void Disconnect()
        {
            LogService.Info("Disconnecting...");

            // Only a connected transport is closed. The call does nothing otherwise.
            if (IsConnected && ActiveTransport != null)
            {
                ActiveTransport.Close(true, false, ServerConnectionState.ExplicitlyClosed);
            }
        }

        public ExternalClient(ConnectionCapabilities capabilities)
            : this()
        {
            // Replaces the default that the chained constructor has already set.
            Capabilities = capabilities;
        }

        public ExternalClient()
        {
            // Applied before any other constructor body runs. Constructors that take capabilities
            // overwrite this value afterwards.
            Capabilities = ConnectionCapabilities.CLASSIC_ALL_CAPABILITIES;
            // Every instance records the client id the server gives it on each successful connect.
            // Reconnect later sends this value, so it stays null until one connect has succeeded.
            DiffusionServerConnected += (sender, args) => theClientId = args.Connector.ClientId;
        }

        public ExternalClient(IConnectionDetails connectionDetails)
            : this()
        {
            ConnectionDetails = connectionDetails;
        }

        /// <summary>
        /// This constructor is used to create a connector that will connect to one of the Diffusion servers contained within the configuration parameters.
        /// First, an attempt will be made to connect to the primary server details, followed by the alternative details.
        /// </summary>
        /// <param name="listener"></param>
        /// <param name="connectionDetails"></param>
        public ExternalClient(IServerConnectionListener listener, IConnectionDetails connectionDetails)
            : this(connectionDetails)
        {
            // The base constructors have already run by this point, so a null listener throws only
            // after the service and connection details exist.
            if (listener == null) throw new ArgumentNullException("listener");

            ConnectionService.AddServerConnectionListener(listener);
        }

        /// <summary>
        /// Use this constructor if you only want to connect to one host server using a host url only (this means that the default Diffusion port will be used).
        /// No other endpoints as alternatives to this host server will be used.
        /// </summary>
        /// <param name="serverDetails">Server details.</param>
        public ExternalClient(IServerDetails serverDetails)
            : this(ConnectionFactory.CreateConnectionDetails(serverDetails))
        {
        }

        /// <summary>
        /// Use this constructor if you want to connect to a list of host servers using a list of Diffusion URLS (this means that the default Diffusion port will be used).
        /// </summary>
        /// <param name="serverDetails">Server details.</param>
        public ExternalClient(IServerDetails[] serverDetails)
            : this(ConnectionFactory.CreateConnectionDetails(serverDetails))
        {
        }

        /// <summary>
        /// Use this constructor if you only want to connect to one host servers using a host url only (this means that the default Diffusion port will be used).
        /// No other endpoints as alternatives to this host server will be used.
        /// </summary>
        /// <param name="listener">Connection listener.</param>
        /// <param name="serverDetails">Server details.</param>
        public ExternalClient(IServerConnectionListener listener, IServerDetails serverDetails)
            : this(ConnectionFactory.CreateConnectionDetails(serverDetails))
        {
            // As above, the check runs after the chained constructor has built the connection
            // details.
            if (listener == null) throw new ArgumentNullException("listener");

            ConnectionService.AddServerConnectionListener(listener);
        }

        /// <summary>
        /// Use this constructor if you want to connect to a list of host servers using a list of Diffusion URLS (this means that the default Diffusion port will be used).
        /// </summary>
        /// <param name="listener">Connection listener.</param>
        /// <param name="urls">Urls.</param>
        public ExternalClient(IServerConnectionListener listener, string[] urls)
            : this(ConnectionFactory.CreateConnectionDetails(urls))
        {
            // As above, the check runs after the chained constructor has built the connection
            // details.
            if (listener == null) throw new ArgumentNullException("listener");

            ConnectionService.AddServerConnectionListener(listener);
        }

        /// <summary>
        /// Connect to the the server specified in the current configuration in preparation for receiving messages on subscribed topics.
        /// </summary>
        public void Connect(string[] topics)
        {
            LogService.Info("");

            try
            {
                // Errors are caught both here and inside the TopicSet overload, so this never
                // throws.
                Connect(new TopicSet(topics));
            }
            catch (Exception e)
            {
                LogService.Error(e);
            }
        }

        /// <summary>
        /// Connect to the the server specified in the current configuration in preparation for receiving messages on subscribed topics.
        /// </summary>
        /// <param name="topics">
        /// A delimited list of custom topics to subscribe to upon connection to the Diffusion server.
        /// </param>
        public void Connect(TopicSet topics)
        {
            LogService.Info("");

            try
            {
                // When already connected, no new connection is made. The topics are sent as a
                // subscription on the current transport instead.
                if (!IsConnected)
                {
                    PreConnectionInitialise();
                    // The topics are stored on the connection details, so they are subscribed as
                    // part of this and any later connect that uses these details.
                    ConnectionDetails.Topics = topics;
                    ConnectionService.Connect();
                }
                else
                {
                    ActiveTransport.Subscribe(topics);
                }
            }
            catch (Exception e)
            {
                LogService.Error(e);
            }
        }

        /// <summary>
        /// Closes the connection to Diffusion.  Used in place of Disconnect.
        /// </summary>
        public void Close()
        {
            LogService.Info("Disconnecting...");

            // Only a connected transport is closed. The service itself and any queued listeners
            // are kept.
            if (IsConnected && ActiveTransport != null) ActiveTransport.Close(true, false, ServerConnectionState.ExplicitlyClosed);
        }


        /// <summary>
        /// Adds the listener for the global topic '//'.  The listener will be notified for all updates to this topic.
        /// </summary>
        /// <param name="listener">The listener to add.</param>
        public void AddGlobalTopicListener(ITopicListener listener)
        {
            LogService.Info("");

            // "//" is the global topic; a listener registered on it gets every topic update.
            AddTopicListener(listener, "//");
        }

        /// <summary>
        /// Adds a TopicListener that will be notified of topic notifications.  TopicListener object specifies a TopicSet which
        /// as well as having "subscribe to everything" will match all topic alterations against the TopicRegex supplied.  topicListener.
        /// </summary>
        /// <param name="listener">Listener.</param>
        /// <param name="topics">Topics.</param>
        /// <param name="topicRegex">Topic regex.</param>
        public void AddTopicListener(Action<TopicMessageImpl> listener, TopicSet topics, Regex topicRegex)
        {
            LogService.Info("Adding topic listener for topic regular expression: " + topicRegex);

            TopicListenerImpl topicListener;

            try
            {
                // Any failure building the listener, for example from a bad regex or topic set,
                // reaches the caller unchanged. Nothing is queued in that case.
                topicListener = new TopicListenerImpl(listener, topicRegex, topics, this);
            }
            catch (Exception)
            {
                throw;
            }

            // With no transport yet, the listener is kept in theActionListeners and handed to the
            // service on the next connect.
            if (ActiveTransport == null)
            {
                theActionListeners.Add(topicListener);
                return;
            }

            ActiveTransport.AddTopicListener(topicListener);
        }

        /// <summary>
        /// Adds the listener for the specified topics.
        /// </summary>
        /// <param name="listener">The listener to add.</param>
        /// <param name="topics">Topics.</param>
        public void AddTopicListener(ITopicListener listener, TopicSet topics)
        {
            // With no transport yet, the pair is kept in theTopicListeners and given to the
            // service on the next connect. A later live add goes straight to the transport
            // instead.
            if (ActiveTransport == null)
            {
                theTopicListeners.Add(listener, topics);
                return;
            }

            ActiveTransport.AddTopicListener(listener, topics);
        }

        /// <summary>
        /// Adds the listener for one or more topics.
        /// </summary>
        /// <param name="listener">The listener to add.</param>
        /// <param name="topics">Topics.</param>
        public void AddTopicListener(ITopicListener listener, params string[] topics)
        {
            AddTopicListener(listener, new TopicSet(topics));
        }

        /// <summary>
        /// Adds the server connection listener.
        /// </summary>
        /// <param name="listener">The listener to add.</param>
        public void AddServerConnectionListener(IServerConnectionListener listener)
        {
            ConnectionService.AddServerConnectionListener(listener);
        }

        /// <summary>
        /// Removes the topic listener.
        /// </summary>
        /// <param name="listener">The listener to remove.</param>
        public void RemoveTopicListener(ITopicListener listener)
        {
            LogService.Info("");

            // Queued pairs go too, so the listener does not come back on the next connect.
            theTopicListeners.Remove(listener);
            if (ActiveTransport != null)
            {
                ActiveTransport.RemoveTopicListener(listener);
            }
        }

        #region Write To Server

        /// <summary>
        /// Begins a write.
        /// </summary>
        public void BeginWrite()
        {
        }

        /// <summary>
        /// Ends a write.
        /// </summary>
        public void EndWrite()
        {
            // Only flushes when connected. Otherwise the call does nothing.
            if (IsConnected)
            {
                ActiveTransport.EndWrite();
            }
        }

        /// <summary>
        /// Directly sends a binary array to the server using a non-blocking write mechanism.
        /// </summary>
        /// <param name="values">the binary array to send.</param>
        public void SendBytes(byte[] values)
        {
            // Null arrays and calls made while disconnected are dropped without error.
            if (values != null && IsConnected)
            {
                ActiveTransport.SendBytes(values);
            }
        }

        /// <summary>
        /// Sends the message to the Diffusion server.
        /// </summary>
        /// <param name="message">Message.</param>
        public void Send(ITopicMessage message)
        {
            // Null messages and messages sent while disconnected are dropped without error.
            if (message != null && IsConnected)
            {
                ActiveTransport.Send(message);
            }
        }

        /// <summary>
        /// Sends a single message to a single topic.
        /// </summary>
        /// <param name="message">
        /// message to send.
        /// </param>
        /// <param name="topics">topics</param>
        [Obsolete("This method has been deprecated.  Please use the Send( ITopicMessage ) method instead.", true)]
        public void Send(string message, string topics)
        {
            LogService.Info("Sending message: " + message + ", topics: " + topics);

            // Does nothing when either string fails validation or the client is disconnected.
            if (!Utils.AreValidStringValues(message, topics) || !IsConnected) return;

            var tm = ActiveTransport.CreateDeltaMessage(topics);
            tm.Put(MessageUtils.StringToInternalFormat(message));

            ActiveTransport.Send(tm);
        }
        #endregion

        #region (Un)Subscriptions
        /// <summary>
        /// Subscribes to the specified topics.
        /// </summary>
        /// <param name="topics">
        /// The topics to subscribe to.
        /// </param>
        public void Subscribe(params string[] topics)
        {
            // Each string becomes its own TopicSet, giving one subscribe request per entry. A null
            // or empty array does nothing.
            if (topics != null && topics.Length > 0)
            {
                foreach (string t in topics)
                {
                    Subscribe(new TopicSet(t));
                }
            }
        }


        /// <summary>
        /// Subscribes to the topic set specified.
        /// </summary>
        /// <param name="topics">
        /// A Topic Set.
        /// </param>
        public void Subscribe(TopicSet topics)
        {
            LogService.Info("Subscribing to topics: " + topics);

            // A null or empty set is ignored. A valid set given while disconnected is dropped, not
            // queued.
            if (topics == null || topics.IsEmpty) return;

            if (IsConnected)
            {
                ActiveTransport.Subscribe(topics);
            }
        }

        /// <summary>
        /// Subscribes to the specified topic set and adds the specified listener.
        /// Provided for convenience, normal course of action will be to pass a set of topics to the Connect method and add globalTopicListener & serverConnectionListener instances before connecting.
        /// </summary>
        /// <param name="topics">Topics.</param>
        /// <param name="listener">Listener.</param>
        public void Subscribe(TopicSet topics, ITopicListener listener)
        {
            LogService.Info("Subscribing to topics: " + topics);

            if (topics == null || topics.IsEmpty) return;

            // When not connected, neither the listener nor the subscription is recorded, so
            // nothing is replayed on a later connect.
            if (!IsConnected) return;

            // The listener is registered before the subscription is sent, so it is in place when
            // the transport starts delivering for these topics.
            AddTopicListener(listener, topics);

            Subscribe(topics);
        }

        /// <summary>
        /// Unsubscribes from the specified topics.
        /// </summary>
        /// <param name="topics">
        /// The topics to unsubscribe from.
        /// </param>
        public void Unsubscribe(params string[] topics)
        {
            // One unsubscribe request is made per entry. A null or empty array does nothing.
            if (topics != null && topics.Length > 0)
            {
                foreach (string t in topics)
                {
                    Unsubscribe(new TopicSet(t));
                }
            }
        }

        /// <summary>
        /// Unsubscribe from the topic set specified.
        /// </summary>
        /// <param name="topics">
        /// A Topic Set to unsubscribe from.
        /// </param>
        public void Unsubscribe(TopicSet topics)
        {
            LogService.Info("Unsubscribing from topics: " + topics);

            // A null or empty set is ignored. While disconnected, nothing is sent.
            if (topics == null || topics.IsEmpty) return;

            if (IsConnected)
            {
                ActiveTransport.Unsubscribe(topics);
            }
        }
        #endregion

        #region Topic Messages

        /// <summary>
        /// Sends a ping request to the Diffusion server.
        /// </summary>
        public void Ping()
        {
            LogService.Info("");
            // While disconnected, no ping is sent and no response event will follow.
            if (IsConnected)
            {
                ActiveTransport.ServerPing(new ServerPingMessageImpl());
            }
        }

        /// <summary>
        /// Sends the ping that a DiffusionPingService asks for.
        /// </summary>
        public void ApiDoSendPingMessage()
        {
            Ping();
        }

        /// <summary>
        /// Sends a message queued on a TimedMessageSendingService.
        /// </summary>
        /// <param name="message">The message to send.</param>
        public void ApiDoSendMessage(ITopicMessage message)
        {
            Send(message);
        }

        /// <summary>
        /// Fetches the topics of a fetch message queued on a TimedMessageSendingService.
        /// </summary>
        /// <param name="message">The fetch message.</param>
        public void ApiSendFetchMessage(FetchMessage message)
        {
            Fetch(message.Topics, message.GetHeaders().ToArray());
        }

        /// <summary>
        /// Fetches data from the requested topic.
        /// </summary>
        /// <param name="topics">Topics to fetch.</param>
        /// <param name="headers">Headers to include on the fetched topic.</param>
        public void Fetch(TopicSet topics, params string[] headers)
        {
            LogService.Info("");
            // While disconnected, the fetch is dropped and no reply will come.
            if (IsConnected)
            {
                ActiveTransport.Fetch(topics, headers);
            }
        }

        /// <summary>
        /// Fetches the requested topic.
        /// </summary>
        /// <param name="topic">Topic to fetch.</param>
        /// <param name="headers">Headers to include in the fetched topic.</param>
        public void Fetch(string topic, params string[] headers)
        {
            LogService.Info("");
            // While disconnected, the fetch is dropped and no reply will come.
            if (IsConnected)
            {
                ActiveTransport.Fetch(topic, headers);
            }
        }

        /// <summary>
        /// Creates a pre-typed load message, that can be used to create new topics.
        /// </summary>
        /// <param name="topicName">
        /// The name of the topic to create.
        /// </param>
        /// <returns>
        /// The pre-typed message.
        /// </returns>
        public ITopicMessage CreateLoadMessage(string topicName)
        {
            // Messages can be built offline. Without a transport, a plain TopicLoadMessage with
            // the configured default capacity is returned.
            if (ActiveTransport == null)
            {
                return new TopicLoadMessage(topicName, APIProperties.GetDefaultLoadMessageCapacity());
            }
            return ActiveTransport.CreateLoadMessage(topicName, APIProperties.GetDefaultLoadMessageCapacity());
        }

        /// <summary>
        /// Creates a pre-typed load message, that can be used to create new topics.
        /// </summary>
        /// <param name="topicName">
        /// The name of the topic to create.
        /// </param>
        /// <param name="capacity"></param>
        /// <returns>
        /// The pre-typed message.
        /// </returns>
        public ITopicMessage CreateLoadMessage(string topicName, int capacity)
        {
            // Offline the given capacity is passed straight to a new TopicLoadMessage; online the
            // transport builds the message.
            if (ActiveTransport == null)
            {
                return new TopicLoadMessage(topicName, capacity);
            }
            return ActiveTransport.CreateLoadMessage(topicName, capacity);
        }

        /// <summary>
        /// Creates a pre-typed delta message, that can be used to updated existing topics.
        /// </summary>
        /// <param name="topicName">
        /// The name of the topic to update.
        /// </param>
        /// <returns>
        /// The pre-typed message.
        /// </returns>
        public ITopicMessage CreateDeltaMessage(string topicName)
        {
            // Without a transport, a plain DeltaMessage with the configured default capacity is
            // returned.
            if (ActiveTransport == null)
            {
                return new DeltaMessage(topicName, APIProperties.GetDefaultDeltaMessageCapacity());
            }
            return ActiveTransport.CreateDeltaMessage(topicName, APIProperties.GetDefaultDeltaMessageCapacity());
        }

        /// <summary>
        /// Creates a pre-typed delta message, that can be used to updated existing topics.
        /// </summary>
        /// <param name="topicName">
        /// The name of the topic to update.
        /// </param>
        /// <param name="capacity"></param>
        /// <returns>
        /// The pre-typed message.
        /// </returns>
        public ITopicMessage CreateDeltaMessage(string topicName, int capacity)
        {
            // Offline the given capacity goes straight to a new DeltaMessage; online the transport
            // builds the message.
            if (ActiveTransport == null)
            {
                return new DeltaMessage(topicName, capacity);
            }
            return ActiveTransport.CreateDeltaMessage(topicName, capacity);
        }

        /// <summary>
        /// Acknowledge sending this message to Diffusion.
        /// </summary>
        /// <param name="message"></param>
        /// <returns>True if there IS an active transport and the transport is able to handle acknowledgements.</returns>
        public bool Acknowledge(ITopicMessage message)
        {
            // Returns false when there is no transport. Otherwise the transport's own answer is
            // returned.
            return ActiveTransport != null && ActiveTransport.Acknowledge(message);
        }
        #endregion

        /// <summary>
        /// Initialise event handler and any other important initialisation before connecting.
        /// </summary>
        private void PreConnectionInitialise()
        {
            // Hands the service these same collection instances, not copies, so listeners queued
            // while offline are seen by the service when it connects. This must run before
            // ConnectionService.Connect, which is why every connecting path calls it first.
            ConnectionService.TopicListeners = theTopicListeners;
            ConnectionService.ActionListeners = theActionListeners;
        }

    }
}
