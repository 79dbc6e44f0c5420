/*
 * Registers a client over TCP by sending its topic set, plus optional extra registration data, and
 * reading back a client id, then sorts every decoded incoming message by kind. Topic messages are
 * put back together from fragments, acknowledged at once or marked as awaiting an ack, decoded,
 * and handed to listeners on background tasks. Acks, pings, close and abort requests, credential
 * rejections, topic removals and fragment cancels each go down their own branch. Outgoing requests
 * all go through the base class's WriteMessage. Connection-state changes raise events and then
 * reach a snapshot of the listener list, and the shared shutdownNotified flag limits the shutdown
 * notifications to one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvteNex.DiffusionCore.BufferUnpacker;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Connection.Interfaces;
using EvteNex.DiffusionCore.Connection.Sockets;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Interfaces;
using EvteNex.DiffusionCore.Logging;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Ack;
using EvteNex.DiffusionCore.Messaging.Enums;
using EvteNex.DiffusionCore.Messaging.Fragmentation;
using EvteNex.DiffusionCore.Messaging.Ping;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionCore.PropertyHandlers;

namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient
{
    #region Namespace Imports

    #endregion

    internal class DiffusionExternalClientTcpConnector 
        : DiffusionClientTcpConnectionBase, IDiffusionClientConnector, IDiffusionMessagingConnector
    {
        #region Fields

          /// <summary>
          /// Counter shared by ServerItlAck and ServerDeltaAck; it is pre-incremented, so the first
          /// id sent is "1" and every later call gets the next number.
          /// </summary>
          private int theAckId;

        #endregion
        #region AutoProperty
        /// <summary>
        /// Written into the registration header through ToString; the Connect overloads set it
        /// before connecting.
        /// </summary>
        public TopicSet Topics { get; set; }

        public string ClientId { get; set; }

        #endregion
        #region Constructors
        public DiffusionExternalClientTcpConnector(ConnectionCapabilities connectionCapabilities, List<IServerConnectionListener> defaultListeners, IServerPingResponseListener pingListener, IServerAckListener ackListener, IServerDetails serverDetails) :
            base(connectionCapabilities, defaultListeners, pingListener, ackListener, serverDetails)
        {
        }

        public DiffusionExternalClientTcpConnector()
        {
        }

        #endregion
        #region Virtual Functions
        protected override void CreateMessageParser()
        {
            MessageParser = new MessageToClientParser();
        }

        protected override void CreateBuffers()
        {
            // The unpacker is given this connector and the same topic alias map that
            // NotifyTopicStatusChange unmaps from.
            BufferUnpacker = new DiffusionBufferUnpacker(this, theTopicAliasMap);
        }

        /// <summary>
        /// The header's data array has one element, the topic set string, unless
        /// AdditionalRegistrationData is non-empty, in which case that data is added as a second
        /// element.
        /// </summary>
        public override ByteBuffer GetInitialResponse(ClientSocket client)
        {
            if (!string.IsNullOrEmpty(AdditionalRegistrationData))
            {
                return WriteRegistrationHeader(ConnectionTypes.dotnetClient, client, new[] { Topics.ToString(), AdditionalRegistrationData });
            }
            return WriteRegistrationHeader(ConnectionTypes.dotnetClient, client, new[] { Topics.ToString() });
        }

        public override void ProcessInitialResponse(ByteBuffer response)
        {
            // ServerConnected is raised only when the reply yields a non-empty id, so an empty id
            // produces no connect notification here.
            ClientId = GetClientIdFromResponse(response);
            if (!string.IsNullOrEmpty(ClientId))
            {
                ServerConnected();
            }
        }

        /// <summary>
        /// Copies bytes until the first zero byte and decodes them as UTF-8; the zero is consumed
        /// but not kept, so the bytes 'C', '7', 0 give "C7". The reply needs a zero byte for the
        /// loop to end.
        /// </summary>
        public static string GetClientIdFromResponse(ByteBufferBase response)
        {
            byte b;
            var clientIdBuffer = new ByteBuffer();
            while ((b = response.Get()) != 0)
            {
                clientIdBuffer.Put(b);
            }
            return Encoding.UTF8.GetString(clientIdBuffer.Bytes, 0, clientIdBuffer.Length);
        }

        /// <summary>
        /// Returns null while disconnected, or while a fragmented message still lacks parts. Any
        /// exception, including the one for an unrecognised type, is rethrown as a
        /// DiffusionAPIException that carries only the inner message text.
        /// </summary>
        public override MessageImpl HandleBufferMessage(ByteBuffer buffer, EvteNex.DiffusionCore.Messaging.Topic.TopicAliasMap topicAliasMap)
        {
            if (!IsConnected)
            {
                return null;
            }
            MessageImpl message;
            try
            {
                message = base.HandleBufferMessage(buffer, topicAliasMap);
                if (message.IsTopicMessage())
                {
                    var topicMessage = message as TopicMessageImpl;
                    // A topic message that is not a TopicMessageImpl passes through with no
                    // delivery and no ack handling.
                    if (topicMessage != null)
                    {
                        if (FragmentedMessageHelper.IsFragmentedType(topicMessage.MessageType))
                        {
                            LogService.Info("Message IS fragmented...");
                            // The helper keeps fragments until the set is complete and returns
                            // null before then, so only the whole message goes on to ack handling
                            // and delivery.
                            ITopicMessage completeMessage = theFragmentedMessageHelper.AddFragment(topicMessage);
                            if (completeMessage != null)
                            {
                                topicMessage = (TopicMessageImpl) completeMessage;
                            }
                            else
                            {
                                return null;
                            }
                        }

                        if (message.IsAckRequired())
                        {
                            // The id is read before the message is duplicated; from here on the
                            // duplicate is the object that is decoded and delivered, so any
                            // pending id is set on it.
                            var id = topicMessage.AckId;
                            topicMessage = topicMessage.Duplicate();
                            if (ServerDetails.AutoAcknowledge)
                            {
                                // Automatically respond to the acknowledge...
                                LogService.Info(string.Format("Automatically responding to Ack message id '{0}' from server.", id));
                                WriteMessage(new AckMessage(id), true);
                            }
                            else
                            {
                                // Without auto-acknowledge the id is stored on the message, and
                                // Acknowledge sends it later.
                                topicMessage.PendingAckId = id;
                            }
                        }
                        topicMessage.Decode(false);
                        NotifyMessage(topicMessage);
                    }
                }
                else if (message.IsAckMessage())
                {
                    // The server's ack settles the entry that Send or WriteAwaitingAck created in
                    // ServerAckManager.
                    ServerAckManager.ReceiveAck(((AckMessage) message).AckId);
                }
                else if (message is ServerPingMessageImpl)
                {
                    // This is the answer to a ServerPing request, passed to event subscribers and
                    // then to the PingListener.
                    RaisePingResponseReceivedEvent(message, this);
                    NotifyPingResponse(message as ServerPingMessageImpl);
                }
                else if (message.MessageType == DiffusionMessageType.PingClient)
                {
                    LogService.Info(string.Format("Client {0} - Ping received from server, sending response.", ClientId));
                    RaiseServerPingReceivedEvent(message, this);
                    // A ping started by the server is written back unchanged as the reply.
                    WriteMessage(message, true);
                }
                else if (message.MessageType == DiffusionMessageType.Close)
                {
                    Close(true, true);
                }
                else if (message.MessageType == DiffusionMessageType.Abort)
                {
                    // Unlike a plain close, an abort records the Aborted state and passes it into
                    // Close, so listeners see Aborted instead of Closed.
                    ConnectionState = ServerConnectionState.Aborted;
                    Close(true, true, ConnectionState);
                }
                else if (message is CredentialsRejectedMessage)
                {
                    RaiseCredentialsRejectedEvent(message, this);
                    NotifyCredentialsRejected(message as CredentialsRejectedMessage);
                }
                else if (message is TopicStatusMessage)
                {
                    NotifyTopicStatusChange(message as TopicStatusMessage);
                }
                else if (message.IsCancelFragments())
                {
                    theFragmentedMessageHelper.Cancel((CancelFragmentedMessage) message);
                }
                else
                {
                    // Caught just below and wrapped again, so callers only ever see the outer
                    // exception.
                    throw new DiffusionAPIException("Message not recognised: " + message);
                }
            }
            catch (Exception e)
            {
                throw new DiffusionAPIException("Message not recognised: " + e.Message);
            }
            return message;
        }
        #endregion

        #region Message Handling
        public void NotifyCredentialsRejected(CredentialsRejectedMessage message)
        {
            Credentials credentials = message.Credentials;
            if (ServerConnectionListeners == null)
            {
                return;
            }
            // ToList takes a snapshot, so a listener that adds or removes listeners during the
            // callback does not alter the collection being enumerated.
            var serverConnectionListenersCopy = ServerConnectionListeners.ToList();
            foreach (IServerConnectionListener listener in serverConnectionListenersCopy)
            {
                listener.ServerRejectedCredentials(this, credentials);
            }
        }

        public void NotifyPingResponse(IServerPingMessage message)
        {
            IServerPingResponseListener pingListener = PingListener;
            if (pingListener != null)
            {
                pingListener.ServerPingResponse(ClientId, message);
            }
        }

        public void NotifyTopicStatusChange(TopicStatusMessage message)
        {
            string topicName = message.TopicName;
            string topicAlias = message.TopicAlias;
            // Only TopicRemoved does anything. The alias is unmapped first, then topic listeners,
            // the event and the connection listeners are told in that order; every other status
            // returns with no effect.
            switch (message.Status)
            {
                case TopicStatus.TopicRemoved:
                    if (topicAlias != null && theTopicAliasMap != null)
                    {
                        theTopicAliasMap.Unmap(topicAlias);
                    }
                    theTopicListeners.TopicDeleted(topicName);
                    RaiseTopicStatusChangedEvent(message, this);
                    if (ServerConnectionListeners == null)
                    {
                        return;
                    }
                    try
                    {
                        var serverConnectionListenersCopy = ServerConnectionListeners.ToList();
                        foreach (IServerConnectionListener listener in serverConnectionListenersCopy)
                        {
                            listener.ServerTopicStatusChanged(this, topicName, TopicStatus.TopicRemoved);
                        }
                    }
                    catch (Exception e)
                    {
                        // One listener that throws stops the loop, and the listeners after it in
                        // the snapshot are not told.
                        LogService.Critical("Failure notifying ServerTopicStatusChanged to listener - " + e.Message);
                    }
                    break;

                default:
                    return;
            }
        }

        /// <summary>
        /// The outer task runs on the configured APIProperties.TaskScheduler and blocks it until an
        /// inner task on the default scheduler has delivered the message. The caller returns at
        /// once, without waiting for either task.
        /// </summary>
        public void NotifyMessage(TopicMessageImpl message)
        {
            Task.Factory.StartNew(delegate
                {
                    Task t = Task.Factory.StartNew(delegate
                        {
                            // Command notifications skip the event and the action listeners but
                            // are still given to topic listeners.
                            if (!(message is CommandNotificationMessage))
                            {
                                RaiseTopicMessageReceivedEvent(message, this);
                                NotifyActionListeners(message);
                            }
                            if (theTopicListeners.HasTopicListeners)
                            {
                                theTopicListeners.NotifyListeners(this, message);
                            }
                        }
                        , CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
                    t.Wait();
                }
                , CancellationToken.None, TaskCreationOptions.None, APIProperties.TaskScheduler);
        }
        #endregion

        #region Events etc

        public override void ServerConnected()
        {
            LogService.Info();
            RaiseServerConnectedEvent(this);
            if (ServerConnectionListeners != null)
            {
                List<IServerConnectionListener> serverConnectionListenersCopy = ServerConnectionListeners.ToList();
                foreach (IServerConnectionListener listener in serverConnectionListenersCopy)
                {
                    listener.ServerConnected(this);
                }
            }
        }

        public override void ServerConnectionAttemptFailed(ServerClosedEventArgs args)
        {
            // This flag is shared with ServerDisconnected, so once either method has run, both
            // ignore later calls.
            if (shutdownNotified)
            {
                return;
            }
            LogService.Info();
            shutdownNotified = true;
            RaiseServerConnectionAttemptFailedEvent(args, this);
            if (ServerConnectionListeners != null)
            {
                List<IServerConnectionListener> serverConnectionListenersCopy = ServerConnectionListeners.ToList();
                foreach (IServerConnectionListener listener in serverConnectionListenersCopy)
                {
                    listener.ServerConnectionAttemptFailed(this, args);
                }
            }
        }

        /// <summary>
        /// Synchronized locks on the instance, so two threads reporting a disconnect cannot both
        /// pass the shutdownNotified check.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public override void ServerDisconnected(ServerClosedEventArgs args)
        {
            if (shutdownNotified)
            {
                return;
            }
            shutdownNotified = true;
            RaiseServerDisconnectedEvent(args, this);
            if (ServerConnectionListeners != null)
            {
                List<IServerConnectionListener> serverConnectionListenersCopy = ServerConnectionListeners.ToList();
                foreach (IServerConnectionListener listener in serverConnectionListenersCopy)
                {
                    listener.ServerDisconnected(this, args);
                }
            }
        }

        public override void ServerRejectedCredentials(Credentials credentials)
        {
            LogService.Info();
            RaiseServerRejectedCredentialsEvent(credentials, this);
            if (ServerConnectionListeners != null)
            {
                List<IServerConnectionListener> serverConnectionListenersCopy = ServerConnectionListeners.ToList();
                foreach (IServerConnectionListener listener in serverConnectionListenersCopy)
                {
                    listener.ServerRejectedCredentials(this, credentials);
                }
            }
        }

        #endregion

        #region Class Properties
        public bool AutoClientAcqRequired { get; set; }

        public bool IsReconnected { get; set; }

        public TopicAliasMap TopicAliasMap
        {
            get
            {
                return theTopicAliasMap;
            }
        }
        #endregion

        #region Reconnection
        public override void Reconnect(string clientId)
        {
            // Set before the base reconnect runs; the Connect overloads clear it again.
            IsReconnected = true;
            base.Reconnect(clientId);
        }
        #endregion

        #region IDiffusionMessagingConnector

        public ITopicMessage CreateDeltaMessage(string topic)
        {
            // The capacity comes from the APIProperties default; the overload below takes an
            // explicit one.
            return new DeltaMessage(topic, APIProperties.GetDefaultDeltaMessageCapacity(), theTopicAliasMap, true);
        }

        public ITopicMessage CreateDeltaMessage(string topic, int capacity)
        {
            return new DeltaMessage(topic, capacity, theTopicAliasMap, true);
        }

        public ITopicMessage CreateLoadMessage(string topic)
        {
            return new TopicLoadMessage(topic, APIProperties.GetDefaultLoadMessageCapacity(), theTopicAliasMap);
        }

        public ITopicMessage CreateLoadMessage(string topic, int capacity)
        {
            return new TopicLoadMessage(topic, capacity, theTopicAliasMap);
        }

        public virtual void BeginWrite()
        {
            theSocketHandler.BeginWrite();
        }

        public virtual void EndWrite()
        {
            theSocketHandler.EndWrite();
        }

        public virtual void SendBytes(byte[] bytes)
        {
            // A null array is ignored and nothing is written.
            if (bytes != null)
            {
                WriteBytesToChannel(bytes);
            }
        }

        /// <summary>
        /// A message needing an ack requires an AckListener or a MessageNotAcknowledged subscriber,
        /// and a server protocol version of at least 2; otherwise it throws before anything is
        /// written.
        /// </summary>
        public override void Send(ITopicMessage message)
        {
            if (message.AckRequired)
            {
                if (AckListener == null && !MessageNotAcknowledgedEventSubscribed())
                {
                    throw new DiffusionAPIException("Cannot send a message requiring ACK unless an IServerAckListener " +
                        "or the MessageNotAcknowledged event has been specified for the connection.");
                }
                if (ServerProtocolVersion < 2)
                {
                    throw new DiffusionAPIException("Server does not support message acknowledgement.");
                }
                long timeout = message.AckTimeout;
                // A message timeout below 1 falls back to the connection's AckTimeout, so a
                // message timeout of 0 uses the connection setting.
                if (timeout < 1)
                {
                    timeout = AckTimeout;
                }
                if (MessageAcknowledgedEventSubscribed() || MessageNotAcknowledgedEventSubscribed())
                {
                    CreateAckEventHandler(this, message, timeout);
                }
                // The ack entry is always created before the write, so an ack that comes back
                // quickly finds its entry already present.
                ServerAckManager.CreateAck(message, AckListener, timeout);
            }
            WriteMessage(message as MessageBase, true);
        }

        /// <summary>
        /// A null message is ignored; this overload does no ack checks or ack registration.
        /// </summary>
        public void Send(TopicMessageImpl message)
        {
            if (message != null)
            {
                WriteMessage(message, true);
            }
        }

        public void Subscribe(params string[] topics)
        {
             Subscribe(new TopicSet(topics));
        }

        public void Subscribe(TopicSet topics)
        {
            // While disconnected the request is dropped silently; a failed write is wrapped in a
            // ClientException.
            if (!IsConnected)
            {
                return;
            }
            try
            {
                WriteMessage(new TopicAddMessage(topics), true);
            }
            catch (Exception e)
            {
                throw new ClientException("Unable to subscribe topics", e);
            }
        }

        /// <summary>
        /// Subscribes to the topics and calls the method with each message received on them.
        /// </summary>
        public void Subscribe(TopicSet topics, Action<TopicMessageImpl> messageMethod)
        {
            // The listener is added before the subscribe request is written, and it stays added
            // even when the request is dropped because the connection is down.
            AddTopicListener(new TopicListenerImpl(messageMethod, null, topics, this));
            Subscribe(topics);
        }

        public void Unsubscribe(params string[] topics)
        {
            Unsubscribe(new TopicSet(topics));
        }

        public void Unsubscribe(TopicSet topics)
        {
            if (!IsConnected)
            {
                return;
            }
            try
            {
                WriteMessage(new TopicRemoveMessage(topics), true);
            }
            catch (Exception e)
            {
                throw new ClientException("Unable to subscribe topics",e);
            }
        }

        public void ServerPing(ServerPingMessageImpl message)
        {
            WriteMessage(message, true);
        }

        /// <summary>
        /// The version check comes first, so an old server throws even for an empty topic set. A
        /// null or empty set then returns, empty headers become a null list, invalid topics throw,
        /// and the request is written only while connected.
        /// </summary>
        public void Fetch(TopicSet topics, params string [] headers)
        {
            if (ServerProtocolVersion < 3)
            {
                throw new DiffusionAPIException("Server does not support fetch.");
            }
            if (topics == null || topics.IsEmpty)
            {
                return;
            }
            List<string> headerList = null;
            if (headers != null && headers.Length > 0)
            {
                headerList = new List<string>(headers);
            }
            if (!topics.Validate(true))
            {
                throw new DiffusionAPIException("Invalid topics to fetch: " + topics);
            }
            if (IsConnected)
            {
                WriteMessage(new FetchMessage(topics, headerList), true);
            }
        }

        public void Fetch(string topic, params string[] headers)
        {
            Fetch(new TopicSet(topic), headers);
        }

        public void ServerItlAck(long timeout)
        {
            // The message sent carries the id as a string, and its ack entry is made with the
            // given timeout.
            int id = ++theAckId;
            WriteAwaitingAck(new TopicLoadMessageAck(id.ToString()), timeout);
        }

        public void ServerDeltaAck(long timeout)
        {
            int id = ++theAckId;
            WriteAwaitingAck(new DeltaMessageAck(id.ToString()), timeout);
        }

        /// <summary>
        /// Sends a message that asks the server for an ack, which the AckListener is told of.
        /// </summary>
        private void WriteAwaitingAck(TopicMessageImpl message, long timeout)
        {
            // Registers the ack before writing, in the same order as Send.
            ServerAckManager.CreateAck(message, AckListener, timeout);
            WriteMessage(message, true);
        }

        /// <summary>
        /// Answers a server ping with the time stamp it carried.
        /// </summary>
        public void ClientPing(string timeStamp)
        {
            // The time stamp must parse as a 64-bit integer, or Convert throws a FormatException;
            // a null string converts to 0.
            WriteMessage(new ClientPingMessageImpl(Convert.ToInt64(timeStamp)), true);
        }

        /// <summary>
        /// Returns false for null, and true without sending anything for a message of another type.
        /// Returns false when no ack is pending; otherwise sends the ack and clears the id, so a
        /// second call on the same message returns false.
        /// </summary>
        public bool Acknowledge(ITopicMessage message)
        {
            if (message == null)
            {
                return false;
            }
            var topicMessage = message as TopicMessageImpl;
            if (topicMessage == null)
            {
                return true;  //Allow it to be acknowledged anyway
            }

            string ackId = topicMessage.PendingAckId;
            if (ackId == null)
            {
                return false;  //Message has already been acknowledged.
            }
            WriteMessage(new AckMessage(ackId), true);
            topicMessage.PendingAckId = null;
            return true;
        }

        public TopicListeners TopicListeners
        {
            get { return theTopicListeners; }
        }

        /// <summary>
        /// Request the server respond with a ping with timestamps.
        /// </summary>
        public void ServerPing()
        {
            // Nothing is sent while disconnected, so no ping response will follow.
            if (IsConnected)
            {
                WriteMessage(new ServerPingMessageImpl(), true);
            }
        }

        /// <summary>
        /// Connects with the topics already held in Topics, if any.
        /// </summary>
        public void Connect()
        {
            // With no topics held, an empty set is used. This goes through Connect(TopicSet),
            // which also clears IsReconnected.
            Connect(Topics ?? new TopicSet());
        }

        public void Connect(params string[] topics)
        {
            IsReconnected = false;
            Topics = new TopicSet(topics);
            base.Connect(null, true);
        }

        public void Connect(TopicSet topics)
        {
            IsReconnected = false;
            Topics = topics;
            base.Connect(null, true);
        }


        #region Class Properties
        /// <summary>
        /// Virtual, so a derived connector can report a different transport.
        /// </summary>
        public virtual ClientTransportType TransportType { get { return ClientTransportType.TCP; }}
        #endregion
        #endregion
    }
}
