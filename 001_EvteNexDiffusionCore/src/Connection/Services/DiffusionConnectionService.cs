using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using EvteNex.DiffusionCore.Connection.Interfaces;
using EvteNex.DiffusionCore.Connection.Connectors;
using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Notify;
using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Paging;
using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient.Service;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.ExtensionMethods;
using EvteNex.DiffusionCore.Logging;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Ack;
using EvteNex.DiffusionCore.Messaging.Data.Paging;
using EvteNex.DiffusionCore.Messaging.Data.Service;
using EvteNex.DiffusionCore.Messaging.Enums;
using EvteNex.DiffusionCore.Messaging.Ping;
using EvteNex.DiffusionCore.Messaging.Topic;
using Wintellect.PowerCollections;

namespace EvteNex.DiffusionCore.Connection.Services
{
    public class DiffusionConnectionService <TClient> :
        IServerConnectionListener,
        ITopicListener,
        IDiffusionClientEvents,
        IDiffusionConnectorEvents,
        IDiffusionClientEventMethods,
        ICascadable        
    {

        #region Fields

        private readonly List<IServerConnectionListener> theConnectionListeners = new List<IServerConnectionListener>();
        private readonly ServerDetailsFactory theDetailsList = new ServerDetailsFactory();
        private bool serviceIsRunning;
        private bool connectedPreviously;

        #endregion

        #region ctors

        public DiffusionConnectionService(TClient client)
        {
            Client = client;
            ServerConnectionListeners = new ReadOnlyCollection<IServerConnectionListener>(theConnectionListeners);
            ServiceTopicHandlers = new List<ServiceTopicHandlerImpl>();
            PagedTopicHandlers = new List<PagedTopicHandlerImpl>();
            NotifyTopicHandlers = new List<TopicNotifyTopicHandlerImpl>();

            // Listen for server disconnection and connection failure to allow fail-over to continue in both cases

            DiffusionServerConnected += InternalHandleServerConnectedEvent;
            DiffusionServerDisconnected += InternalHandleServerDisconnectedEvent;
            DiffusionServerConnectionAttemptFailed += InternalHandleServerConnectionFailedEvent;
        }

        #endregion

        #region Properties

        public TClient Client { get; private set; }

        public int MaxPacketSize { get; set; }

        public IDiffusionClientConnector ActiveTransport { get; private set; }

        public DiffusionClientTcpConnectionBase ActiveTransportBase {get {return ActiveTransport as DiffusionClientTcpConnectionBase;}}
        
        public IServerDetails ActiveServerDetails
        {
            // With no transport yet, this returns the first entry of the list, so it needs at
            // least one server to have been added.
            get { return ActiveTransport == null ? theDetailsList[0].ServerDetails : ActiveTransport.ServerDetails;}
        }
        
        public ServerDetailsFactory ServerDetailsList
        {
            get { return theDetailsList; }
        }

        public IConnectionDetails ConnectionDetails { get; set; }

        public ReadOnlyCollection<IServerConnectionListener> ServerConnectionListeners { get; set; }

        public IServerPingResponseListener PingListener { get; set; }

        public IServerAckListener AckListener { get; set; }

        public long AckTimeout { get; set; }

        public bool IsAutoAcknowledging { get; set; }

        public IDiffusionReconnector Reconnector { get; set; }

        public bool StopConnectionService { get; set; }

        /// <summary>
        /// Returns whether service is in connecting state
        /// </summary>
        public bool IsRunning 
        { 
            get
            {
                // This getter has a side effect. On the last server, or when cascading is turned
                // off, it forces the stored flag to false, so a true value set earlier is lost
                // once this is read.
                if (IsLastConnector() || 
                    ConnectionDetails != null && !ConnectionDetails.Cascading)
                {
                    serviceIsRunning = false;
                    
                }
                return serviceIsRunning;
            }
            set { serviceIsRunning = value; } 
        }

        // Store topic listeners here rather than in connector and transfer to new connector on failover

        public MultiDictionary<ITopicListener, TopicSet> TopicListeners { get; set; }

        // Store action listeners here rather than in connector and transfer to new connector on failover

        public Bag<TopicListenerImpl> ActionListeners { get; set; }

        // Service topic handlers: need to update client on failover

        public List<ServiceTopicHandlerImpl> ServiceTopicHandlers { get; set; }

        // Paged topic handlers: need to update client on failover

        public List<PagedTopicHandlerImpl> PagedTopicHandlers { get; set; }

        // Notify topic handlers and notification subscriptions on client side: need to update client on failover

        public List<TopicNotifyTopicHandlerImpl> NotifyTopicHandlers { get; set; }
 
        // Indicates this is a reconnection and so listeners are to be restored

        public bool RestoreState { get; set; }
        
        /// <summary>
        /// Called when the connection details are acquired.
        /// </summary>
        public event EventHandler<ServerDetailsEventArgs> ConnectionDetailsAcquired;

        /// <summary>
        /// Called when the connection service stops.
        /// </summary>
        public event EventHandler<EventArgs> ConnectionServiceStopped;
        /// <summary>
        /// The connection capabilities passed on to the server details list.
        /// </summary>
        public ConnectionCapabilities Capabilities { get; set; }
        #endregion

        /// <summary>
        /// Initiates a connection to the next Diffusion server in the list.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Connect()
        {
            // Detaches from the previous transport before NextConnector replaces ActiveTransport;
            // once the reference changes, the old connector's events can no longer be unhooked
            // from here.
            UnsubscribeFromExternalEvents();

            // Set service state
            theDetailsList.Capabilities = Capabilities;
            IsRunning = true;
            RestoreState = false;

            // If load balancing is on, randomise server list
            if (theDetailsList.ConnectorIndex+1 == 0 && ConnectionDetails != null && ConnectionDetails.LoadBalancing)
            {
                theDetailsList.ShuffleServerDetails();
            }

            LogService.Info("GC Collect.");

            GC.Collect();

            // Get next connector
            LogService.Info("Attempting to acquire next connector.");

            ActiveTransport = theDetailsList.NextConnector();
            
            if (ActiveTransport != null)
            {
                LogService.Info("Connector acquired: " + ActiveTransport);

                try 
                {
                    // Raise an event to tell any subscribers of the connection info
                    LogService.Info("Notifying subscribers.");
                    // A handler that throws is logged and does not stop the connection attempt.
                    Events.Raise(ConnectionDetailsAcquired, this,new ServerDetailsEventArgs(ActiveTransport.ServerDetails));
                }    

                catch (Exception e)
                {
                    LogService.Error("Unable to notify of acquisition of connection details: " + e);
                }

                DoEventSubscriptions((IClientConnectionHandler)ActiveTransport);
                
                // Check if last server
                if (theDetailsList.IsLastConnector())
                {
                    IsRunning = false;
                }
                
                // Get URL topics from connection details if supplied
                TopicSet topicList = theDetailsList.ActiveServerDetails.GetTopics();
                if (ConnectionDetails != null && ConnectionDetails.Topics != null)
                {
                    topicList = ConnectionDetails.Topics;
                }

                ActiveTransport.Connect(topicList ?? new TopicSet());
            }

            // Unable to acquire transport to connect to Push service
            else
            {
                LogService.Info("Unable to acquire connector.");
                
                // We've tried all servers
                if (theDetailsList.Count > 1)
                {
                    LogService.Info("Connection queue exhausted.");

                    // Raise an event to say we've tried all the servers and not succeeded to connect
                    Events.Raise(ConnectionSequenceExhausted, this, EventArgs.Empty);
                }
                    
                Reset();
            }

        }

        /// <summary>
        /// Adds a listener on the server.
        /// These listeners will be added to a connection, if and when one exists.
        /// </summary>
        /// <param name="listener">The listener to add.</param>
        public void AddServerConnectionListener(IServerConnectionListener listener)
        {
            if (listener != null)
            {
                theConnectionListeners.Add(listener);
            }
        }


        /// <summary>
        /// Resets the DiffusionConnectionService so reuse is possible
        /// </summary>
        public void Reset()
        {
            LogService.Info("");
            StopConnectionService = false;
            IsRunning = false;
            theDetailsList.Reset();
            RestoreState = false;
            connectedPreviously = false;
            
        }

        /// <summary>
        /// Sets the maximum packet size to use on the transports we successfully connect to.
        /// </summary>
        /// <param name="size">The maximum packet size.</param>
        public void SetMaximumPacketSize(int size)
        {
            MaxPacketSize = size;
            foreach (var host in theDetailsList)
            {
                host.ServerDetails.InputBufferSize = host.ServerDetails.OutputBufferSize = size;
            }    
        }


        /// <summary>
        /// Adds a listener to be called when and if the server responds a ping.
        /// This listener will be added to a connection, if and when one exists.
        /// </summary>
        /// <param name="listener">The listener to add.</param>
        public void SetPingListener(IServerPingResponseListener listener)
        {
            PingListener = listener;
            foreach (var host in theDetailsList)
            {
                host.PingListener = listener;
            }
        }

        /// <summary>
        /// Adds a listener to be called when and if the server responds to an ack.
        /// This listener will be added to a connection, if and when one exists.
        /// </summary>
        /// <param name="listener">The listener to add.</param>
        public void SetAckListener(IServerAckListener listener)
        {
            AckListener = listener;
            foreach (var host in theDetailsList)
            {
                host.AckListener = listener;
            }    
        }

        /// <summary>
        /// Sets the ack timeout used by this connection.
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        public void SetAckTimeout(long timeout)
        {
            AckTimeout = timeout;
            foreach (var host in theDetailsList)
            {
                host.AckTimeout = timeout;
            }

        }

        /// <summary>
        /// Sets auto acknowledging on or off by this connection.
        /// </summary>
        public void SetAutoAcknowledging(bool autoAcknowledge)
        {
            IsAutoAcknowledging = autoAcknowledge;
            foreach (var host in theDetailsList)
            {
                host.IsAutoAcknowledging = autoAcknowledge;
            }
        }

        /// <summary>
        /// Sets the set of servers to connect to.  Each server will be tried in random order, with
        /// each one connected to until a connection has been successfully established.
        /// </summary>
        /// <param name="connectionDetails">The servers to connect to.</param>
        public void SetConnectionDetails(IConnectionDetails connectionDetails)
        {
            ConnectionDetails = connectionDetails;
            
            // Replaces the whole list. Values set through SetPingListener, SetAckTimeout and the
            // other setters are held by the old hosts, so those setters must be called again after
            // this.
            theDetailsList.Clear();

            // Null entries are skipped. Every entry must be a ServerDetailsImpl, or the Cast
            // throws.
            foreach (var details in connectionDetails.ServerDetails.Cast<ServerDetailsImpl>().Where(details => details != null))
            {
                // Each host shares the same listener list, so a listener added later through
                // AddServerConnectionListener reaches every host. TCP details made from a host and
                // port have no url.
                if (details.IsValidUrl() || details.Url == null && details is TcpServerDetailsImpl)
                {
                    theDetailsList.Add(new ServerDetailsHost(theConnectionListeners, connectionDetails.Topics, details));
                }
                else
                {
                    // Throws on the first invalid URL. Entries that came before it stay in the
                    // list, and ConnectionDetails has already been replaced.
                    throw new DiffusionAPIException("Invalid url in server details: " + details);
                }
            }
        }

        /// <summary>
        /// Sets the credentials used to connect to a server.
        /// </summary>
        /// <param name="credentials">The username (effectively).</param>
        public void SetCredentials(Credentials credentials)
        {
            foreach (var host in theDetailsList)
            {
                host.ServerDetails.Credentials = credentials;
            }
        }

        /// <summary>
        /// Returns true is connection state is last connector
        /// </summary>
        public bool IsLastConnector()
        {
            return theDetailsList.IsLastConnector();
        }

        #region Service Topic Handler implementation

        /// <summary>
        /// Create a service topic handler for a topic. New service messages can be sent through the
        /// supplied client.
        /// </summary>
        /// <param name="client">The client to use to send new messages.</param>
        /// <param name="message">The topic message to process, containing topic and primary attribute details.</param>
        /// <param name="listener">The topic listener to be notified when the message is received by the server.</param>
        /// <returns>Service topic handler that can be used to send service messages.</returns>
        public IServiceTopicHandler CreateServiceTopicHandler(IDiffusionClientConnector client, ITopicMessage message, IServiceTopicListener listener)
        {
            var handler = new ServiceTopicHandlerImpl(client, message, listener);
            ServiceTopicHandlers.Add(handler);
            return handler;
        }

        /// <summary>
        /// Create a paged topic handler
        /// </summary>
        /// <param name="message"></param>
        /// <param name="listener"></param>
        /// <returns></returns>
        public IPagedTopicHandler CreatePagedTopicHandler(ITopicMessage message, IPagedTopicListener listener)
        {
            // Uses whatever transport is active at the time of the call. DoEventSubscriptions
            // moves the handler to each new connector on failover.
            var handler = new PagedTopicHandlerImpl(ActiveTransport, message, listener) {Client = ActiveTransport};
            PagedTopicHandlers.Add(handler);
            return handler;
        }

        /// <summary>
        /// Create a topic notification message
        /// </summary>
        /// <param name="client"></param>
        /// <param name="message"></param>
        /// <param name="listener"></param>
        /// <returns></returns>
        public ITopicNotifyTopicHandler CreateTopicNotifyTopicHandler(
            IDiffusionClientConnector client, 
            ITopicMessage message, 
            ITopicNotifyTopicListener listener)
        {
            var handler = new TopicNotifyTopicHandlerImpl(client, message, listener);
            NotifyTopicHandlers.Add(handler);
            return handler;
        }

        #endregion


        /// <summary>
        /// Takes the next connector without subscribing to it or copying listeners over, unlike
        /// Connect.
        /// </summary>
        public void SetActiveTransport()
        {
            ActiveTransport = theDetailsList.NextConnector();
        }


        #region Helper methods

        public void SubscribeToExternalEvents()
        {
            // Reconnect sets RestoreState: a transport newly taken from the list is given the
            // listeners, handlers and settings kept here, as on a connect.
            if (RestoreState && TopicListeners != null && theDetailsList.ActiveHost != null)
            {
                RestoreState = false;
                DoEventSubscriptions((IClientConnectionHandler)ActiveTransport);
                return;
            }
            SubscribeToConnectorEvents();
        }

        public void UnsubscribeFromExternalEvents()
        {
            UnsubscribeFromConnectorEvents();
        }

        /// <summary>
        /// Synchronized methods lock on this instance, so this method, Connect and
        /// ProcessServerDisconnection never run at the same time. Connect is started on a new task
        /// below and only gets the lock after this method returns.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void ProcessServerConnectionFailure(ServerClosedEventArgs args, bool previouslyConnected = true)
        {
            // Capture server state for debugging purposes
            LogService.Info("Server state: " + args.ConnectionState.ServerState);
            LogService.Info("Socket state: " + args.ConnectionState.SocketState);
            var explicitClose = args.ConnectionState.ServerState == ServerConnectionState.ExplicitlyClosed;
            LogService.Info("Explicit close: " + explicitClose);
            
            try
            {
                UnsubscribeFromExternalEvents();

                // User wishes to stop connecting, so tidy up and raise the appropriate event and allow resources to be tidied up accordingly.
                if (StopConnectionService)
                {
                    LogService.Info("Stopping connection service...");
                    Reset();
                    Events.Raise(ConnectionServiceStopped, this, EventArgs.Empty);
                    return;
                }
                    
                // No connections left to try
                if (theDetailsList.Count <= 0)
                {
                    return;
                }
                    
                // Connection has been explicitly closed, so tidy up and allow resources to be tidied up accordingly.
                if (explicitClose)
                {
                    Reset();
                    return;
                }
                
                // Server disconnect: fail-over enabled and previously connected
                if (ConnectionDetails != null && ConnectionDetails.AutoFailover)
                {
                    // Reset because we're about to try connecting again
                    if (previouslyConnected)
                    {
                        // Cleared so that a failure of the new sequence counts as a failed attempt
                        // rather than a drop, until the next connected event sets it again.
                        connectedPreviously = false;
                        IsRunning = true;
                        // Reboot the connection sequence on a new thread so that we don't get blocking problems
                        Task.Factory.StartNew(Connect);
                        return;
                    }
                }
                  
                // Cascade processing, do fail-over to next server in sequence 
                // Cascade (fail-over) is only performed when not previously connected
                if (ConnectionDetails != null && ConnectionDetails.Cascading && !previouslyConnected )
                {
                    // Reset because we're about to try connecting again
                    IsRunning = true;
                    // Reboot the connection sequence on a new thread so that we don't get blocking problems
                    Task.Factory.StartNew(Connect);
                    return;
                }

                Reset();
            }
            catch (Exception e)
            {
                LogService.Error("Exception processing disconnection: " + e);
                if (e.InnerException != null)
                {
                    LogService.Error("Inner exception: " + e.InnerException);
                }
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void ProcessServerDisconnection(ServerClosedEventArgs args)
        {
            ProcessServerConnectionFailure(args);
        }

        /// <summary>
        /// Runs each time a new connector is taken, so state kept on the service is carried over to
        /// it. Listeners added between connector changes are kept here and so are not lost.
        /// </summary>
        private void DoEventSubscriptions(IClientConnectionHandler clientHandler)
        {
            // Set credentials from the connection details - allows us to update the credentials used during 
            // a connection sequence if required.  If the connection details has no credentials use the ones from the conection sequence
            clientHandler.Credentials = ConnectionDetails != null && ConnectionDetails.Credentials != null
                ? ConnectionDetails.Credentials 
                : theDetailsList.ActiveServerDetails.Credentials;
            clientHandler.PingListener = theDetailsList.ActiveHost.PingListener;
            clientHandler.AckListener = theDetailsList.ActiveHost.AckListener;
            // A timeout of zero or less falls back to 1000. For example, -5 gives 1000 and 250
            // stays 250.
            clientHandler.AckTimeout = theDetailsList.ActiveHost.AckTimeout > 0 ? theDetailsList.ActiveHost.AckTimeout : 1000;
            // Auto-acknowledgement asked for on the client or on the connection details, and the
            // connection timeout of the details, reach the transport.
            theDetailsList.ActiveServerDetails.AutoAcknowledge |= theDetailsList.ActiveHost.IsAutoAcknowledging || ConnectionDetails != null && ConnectionDetails.AutoAcknowledging;
            if (ConnectionDetails != null && ConnectionDetails.ConnectionTimeout > 0)
            {
                theDetailsList.ActiveServerDetails.ConnectionTimeout = ConnectionDetails.ConnectionTimeout;
            }

            // Subscribe to action listeners added through the user API
            if (ActionListeners.Count > 0)
            {
                clientHandler.ActionListeners = ActionListeners;
            }

            // Remove empty topic sets before we store/use them
            // Subscribe to topic listeners added through the user API

            // Topic listeners are stored in the connection service rather than in the connector so that we can restore them on failover
            // Consequently user can add listeners during the connection sequence (between connector changes) so will be added in connection service rather than on connector

            foreach (var kvp in TopicListeners.KeyValuePairs.Where(kvp => kvp.Value.Validate(true)))
            {
                ActiveTransport.AddTopicListener(kvp.Key, kvp.Value);
            }
            
            // Subscribing happens after the topic listeners are added and before the handlers are
            // moved to the new connector.
            SubscribeToExternalEvents();
            clientHandler.ServerConnectionListeners = theConnectionListeners;
            
            // Update service topic handlers with new connector for fail-over
            foreach (var serviceTopicHandler in ServiceTopicHandlers)
            {
                serviceTopicHandler.Client = ActiveTransport;
            }

            // Update paged topic handlers with new connector for fail-over
            foreach (var pagedTopicHandler in PagedTopicHandlers)
            {
                pagedTopicHandler.Client = ActiveTransport;
            }

            // Notify topic handlers and notification subscriptions on client side: need to update client on failover
            foreach (var notifyTopicHandler in NotifyTopicHandlers)
            {
                notifyTopicHandler.Connection = ActiveTransport;
            }
        }

        private void SubscribeToConnectorEvents()
        {
            LogService.Info(null);

            // Connector events are only forwarded for transports derived from
            // DiffusionClientTcpConnectionBase. With any other connector type, subscribing and
            // unsubscribing do nothing.
            if (ActiveTransportBase == null)
            {
                return;
            }

            var transport = ActiveTransportBase;

            transport.TopicMessageReceived += InternalRaiseTopicMessageReceivedEvent;
            transport.TopicStatusChanged += InternalRaiseTopicStatusChangedEvent;
            transport.PingResponseReceived += InternalRaisePingResponseReceivedEvent;
            transport.ServerPingReceived += InternalRaiseServerPingReceivedEvent;
            transport.CredentialsRejectedReceived += InternalRaiseCredentialsRejectedEvent;
            transport.DiffusionServerConnected += InternalRaiseServerConnectionSuccessfulEvent;
            transport.DiffusionServerConnectionAttemptFailed += InternalRaiseServerConnectionAttemptFailedEvent;
            transport.DiffusionServerDisconnected += InternalRaiseServerDisconnectedEvent;
            transport.DiffusionServerCredentialsRejected += InternalRaiseDiffusionServerCredentialsRejectedEvent;
            transport.MessageAcknowledged += InternalRaiseMessageAcknowledgedEvent;
            transport.MessageNotAcknowledged += InternalRaiseMessageNotAcknowledgedEvent;
        }

        private void UnsubscribeFromConnectorEvents()
        {
            if (ActiveTransportBase == null)
            {
                return;
            }

            var transport = ActiveTransportBase;
            
            transport.TopicMessageReceived -= InternalRaiseTopicMessageReceivedEvent;
            transport.TopicStatusChanged -= InternalRaiseTopicStatusChangedEvent;
            transport.PingResponseReceived -= InternalRaisePingResponseReceivedEvent;
            transport.ServerPingReceived -= InternalRaiseServerPingReceivedEvent;
            transport.CredentialsRejectedReceived -= InternalRaiseCredentialsRejectedEvent;
            transport.DiffusionServerConnected -= InternalRaiseServerConnectionSuccessfulEvent;
            transport.DiffusionServerConnectionAttemptFailed -= InternalRaiseServerConnectionAttemptFailedEvent;
            transport.DiffusionServerDisconnected -= InternalRaiseServerDisconnectedEvent;
            transport.DiffusionServerCredentialsRejected -= InternalRaiseDiffusionServerCredentialsRejectedEvent;
            transport.MessageAcknowledged -= InternalRaiseMessageAcknowledgedEvent;
            transport.MessageNotAcknowledged -= InternalRaiseMessageNotAcknowledgedEvent;
        }

        // Listeners for server connection, disconnection and connection attempt failures

        private void InternalHandleServerConnectedEvent(object sender, MessageEventArgs<TopicMessageImpl> args)
        {
            IsRunning = false;
            connectedPreviously = true;
        }
        /// <summary>
        /// The connectedPreviously flag decides between failover (it was connected) and cascading
        /// (it was not) in ProcessServerConnectionFailure.
        /// </summary>
        private void InternalHandleServerDisconnectedEvent(object sender, ServerClosedEventArgs args)
        {
            ProcessServerConnectionFailure(args, connectedPreviously);
        }

        private void InternalHandleServerConnectionFailedEvent(object sender, ServerClosedEventArgs args)
        {
            ProcessServerConnectionFailure(args, connectedPreviously);
        }

        private void InternalRaiseTopicMessageReceivedEvent(object sender, MessageEventArgs<TopicMessageImpl> args)
        {
            RaiseTopicMessageReceivedEvent(args.Message, args.Connector);
        }

        private void InternalRaiseTopicStatusChangedEvent(object sender, MessageEventArgs<TopicStatusMessage> args)
        {
            RaiseTopicStatusChangedEvent(args.Message, args.Connector);
        }

        private void InternalRaisePingResponseReceivedEvent(object sender, MessageEventArgs<ServerPingMessageImpl> args)
        {
            RaisePingResponseReceivedEvent(args.Message, args.Connector);
        }

        private void InternalRaiseServerPingReceivedEvent(object sender, MessageEventArgs<ClientPingMessageImpl> args)
        {
            RaiseServerPingReceivedEvent(args.Message, args.Connector);
        }

        private void InternalRaiseCredentialsRejectedEvent(object sender, MessageEventArgs<CredentialsRejectedMessage> args)
        {
            RaiseCredentialsRejectedEvent(args.Message, args.Connector);
        }

        private void InternalRaiseServerConnectionSuccessfulEvent(object sender, MessageEventArgs<TopicMessageImpl> args)
        {
            // Capture the active transport here
            RaiseServerConnectedEvent(args.Connector);
        }

        /// <summary>
        /// Passes ActiveTransport rather than the connector in the event args, so the transport
        /// that dropped is reported before a later Connect replaces it.
        /// </summary>
        private void InternalRaiseServerDisconnectedEvent(object sender, ServerClosedEventArgs args)
        {
            // Capture the original active transport here
            RaiseServerDisconnectedEvent(args, ActiveTransport);
        }

        private void InternalRaiseServerConnectionAttemptFailedEvent(object sender, ServerClosedEventArgs args)
        {
            // Capture the original active transport here
            RaiseServerConnectionAttemptFailedEvent(args, ActiveTransport);
        }

        private void InternalRaiseDiffusionServerCredentialsRejectedEvent(object sender, ServerRejectedCredentialsEventArgs args)
        {
            RaiseServerRejectedCredentialsEvent(args.Credentials, args.Connector);
        }

        private void InternalRaiseMessageAcknowledgedEvent(object sender, MessageEventArgs<TopicMessageImpl> args)
        {
            RaiseMessageAcknowledgedEvent(args.Message, args.Connector);
        }

        private void InternalRaiseMessageNotAcknowledgedEvent(object sender, MessageEventArgs<TopicMessageImpl> args)
        {
            RaiseMessageNotAcknowledgedEvent(args.Message, args.Connector);
        }

        #region Server event handling
        public void ServerConnected(IDiffusionClientConnector connector)
        {
            IsRunning = false;
            connectedPreviously = true;
        }

        /// <summary>
        /// Always passes false: an attempt that fails is never treated as a dropped connection, so
        /// only cascading can follow.
        /// </summary>
        public void ServerConnectionAttemptFailed(
            IDiffusionClientConnector connector, ServerClosedEventArgs args)
        {
            ProcessServerConnectionFailure(args, false);
        }    

        public void ServerTopicStatusChanged(IDiffusionClientConnector connector, String topicName, TopicStatus statusType)
        {
            // DO NOTHING
        }

        public void ServerRejectedCredentials(IDiffusionClientConnector connector, Credentials credentials)
        {
        }

        // Connector events
        public void ServerDisconnected(IDiffusionClientConnector connector, ServerClosedEventArgs args)
        {
            ProcessServerDisconnection(args);
        }
        #endregion

        public event EventHandler<MessageEventArgs<TopicMessageImpl>> TopicMessageReceived;

        public event EventHandler<MessageEventArgs<TopicStatusMessage>> TopicStatusChanged;

        public event EventHandler<MessageEventArgs<ClientPingMessageImpl>> ServerPingReceived;

        public event EventHandler<MessageEventArgs<ServerPingMessageImpl>> PingResponseReceived;

        public event EventHandler<MessageEventArgs<CredentialsRejectedMessage>> CredentialsRejectedReceived;

        public event EventHandler<ServerClosedEventArgs> DiffusionServerConnectionAttemptFailed;

        public event EventHandler<MessageEventArgs<TopicMessageImpl>> DiffusionServerConnected;

        public event EventHandler<ServerClosedEventArgs> DiffusionServerDisconnected;

        /// <summary>
        /// Event is raised when the Diffusion server rejects the supplied credentials.
        /// This is likely caused by incorrect credentials being supplied, POSSIBLY paired with
        /// a high lockout count.
        /// </summary>
        public event EventHandler<ServerRejectedCredentialsEventArgs> DiffusionServerCredentialsRejected;

        /// <summary>
        /// Event is raised when the Diffusion server acknowledges a message.
        /// </summary>
        public event EventHandler<MessageEventArgs<TopicMessageImpl>> MessageAcknowledged;

        /// <summary>
        /// Messages were not acknowledged, possibly because the original connection was lost.
        /// </summary>
        public event EventHandler<MessageEventArgs<TopicMessageImpl>> MessageNotAcknowledged;

        // This event fires when the connection service fails to connect to ANY of the available servers
        public event EventHandler<EventArgs>  ConnectionSequenceExhausted;

        /// <summary>
        /// Always returns false, so this service never claims a topic message as handled.
        /// </summary>
        public bool HandleTopicMessage(IMessageSource source, ITopicMessage message)
        {
            return false;
        }

        public void RaiseServerPingReceivedEvent(MessageImpl message, IDiffusionClientConnector connector)
        {
            Events.Raise(ServerPingReceived, this, new MessageEventArgs<ClientPingMessageImpl>(message as ClientPingMessageImpl, connector) { Client = Client });
        }

        public void RaisePingResponseReceivedEvent(MessageImpl message, IDiffusionClientConnector connector)
        {
            Events.Raise(PingResponseReceived, this, new MessageEventArgs<ServerPingMessageImpl>(message as ServerPingMessageImpl, connector) { Client = Client });
        }

        public void RaiseCredentialsRejectedEvent(MessageImpl message, IDiffusionClientConnector connector)
        {
            Events.Raise(CredentialsRejectedReceived, this, new MessageEventArgs<CredentialsRejectedMessage>(message as CredentialsRejectedMessage, connector) { Client = Client });
        }

        public void RaiseTopicMessageReceivedEvent(TopicMessageImpl message, IDiffusionClientConnector connector)
        {
            Events.Raise(TopicMessageReceived, this, new MessageEventArgs<TopicMessageImpl>(message, connector) { Client = Client });
        }

        public void RaiseTopicStatusChangedEvent(TopicStatusMessage message, IDiffusionClientConnector connector)
        {
            Events.Raise(TopicStatusChanged, this, new MessageEventArgs<TopicStatusMessage>(message, connector) { Client = Client });
        }

        public void RaiseServerConnectedEvent(IDiffusionClientConnector connector)
        {
            Events.Raise(DiffusionServerConnected, this, new MessageEventArgs<TopicMessageImpl>(null, connector) { Client = Client });
        }

        public void RaiseServerConnectionAttemptFailedEvent(ServerClosedEventArgs args, IDiffusionClientConnector connector)
        {
            // The args object is passed through, not copied. Setting Client here also changes it
            // for the connector that raised the event.
            args.Client = Client;
            Events.Raise(DiffusionServerConnectionAttemptFailed, this, args);
        }

        public void RaiseServerDisconnectedEvent(ServerClosedEventArgs args, IDiffusionClientConnector connector)
        {
            args.Client = Client;
            Events.Raise(DiffusionServerDisconnected, this, args);
        }

        public void RaiseServerRejectedCredentialsEvent(Credentials credentials, IDiffusionClientConnector connector)
        {
            Events.Raise(DiffusionServerCredentialsRejected, this, new ServerRejectedCredentialsEventArgs(connector, credentials) { Client = Client });
        }

        public void RaiseMessageAcknowledgedEvent(TopicMessageImpl message, IDiffusionClientConnector connector)
        {
            Events.Raise(MessageAcknowledged, this, new MessageEventArgs<TopicMessageImpl>(message, connector) { Client = Client });
        }

        public void RaiseMessageNotAcknowledgedEvent(TopicMessageImpl message, IDiffusionClientConnector connector)
        {
            Events.Raise(MessageNotAcknowledged, this, new MessageEventArgs<TopicMessageImpl>(message, connector) { Client = Client });
        }

        #endregion

    }
}
