namespace EvteNex.DiffusionCore.Connection.Connectors.EventPublisher
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using System.Net.Sockets;

	using BufferUnpacker;
	using Buffering;
	using Connection.Interfaces;
	using Connection.Sockets;
	using Enums;
	using Logging;
	using Messaging;
	using Messaging.Fragmentation;
	using Messaging.Ping;
	using Messaging.Topic;

    /// <summary>
	/// COnnector for EventPublishers (Adapters)
	/// </summary>
	public class DiffusionEventPublisherConnector : DiffusionClientTcpConnectionBase, IDiffusionEventPublisherConnector
    {
        #region Properties
        /// <summary>
        /// The Connections capabilities
        /// </summary>
        public ConnectionCapabilities Capabilities { get; set; }

        /// <summary>
        /// Servers client Id for this client (not adapter Id)
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// The active listeners
        /// </summary>
        public List<IEventPublisherListener> Listeners { get; set; }

        /// <summary>
        /// Is topic Aliasing enabled
        /// </summary>
        public bool IsTopicAliasing { get; set; }

        #endregion Properties

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="capabilities">Required capabilities</param>
        public DiffusionEventPublisherConnector(ConnectionCapabilities capabilities)
        {
            // ServerDetails is assigned a plain TCP details object here, so the SSL subclass's
            // CreateSocket only wires its handlers if something later replaces it with
            // TcpSslServerDetailsImpl.
            ServerDetails = new TcpServerDetailsImpl();
            theConnectionCapabilities = capabilities;
            Listeners = new List<IEventPublisherListener>();
        }

        /// <summary>
        /// This method returns the registration message to be sent to the server.
        /// </summary>
        /// <param name="client"></param>
        /// <returns>Registration buffer for eventPublisher </returns>
        public override ByteBuffer GetInitialResponse(ClientSocket client)
        {
            // The catch only rethrows, so any exception from building the header reaches the
            // caller unchanged.
            try
            {
                return WriteRegistrationHeader(ConnectionTypes.eventPublisher, client, null);
            }
            catch(Exception) 
            {
                throw;
            }
        }

        /// <summary>
        /// This method process the response from the server on completion of the connection process and registration
        /// has finished. The connection type is extracted so that the correct connection is established.
        /// </summary>
        /// <param name="response">The initial handshake response from the server</param>
        public override void ProcessInitialResponse(ByteBuffer response)
        {
           // Reads bytes up to the first zero byte as the client id; ServerConnected fires only
           // when that id is non-empty, so an empty id leaves listeners unnotified.
           ClientId = GetClientIdFromResponse(response);
           if (!string.IsNullOrEmpty(ClientId))
           {
                ServerConnected();
           } 
        }

        /// <summary>
        /// This method handles all messages to be sent to the server. Once the final length field has been packed, the message is 
        /// sent.
        /// </summary>
        /// <param name="buffer">The completed <see cref="ByteBuffer"/></param>
        /// <param name="topicAliasMap">Topic alias table (will be not null if aliasing enabled)</param>
        public override MessageImpl HandleBufferMessage(ByteBuffer buffer, TopicAliasMap topicAliasMap)
        {
            // Null means the parser produced no message, and the caller gets null back with no
            // listener notified.
            var message = MessageParser.Unpack(buffer, null);
            
            if (message == null)
                return message;

            // Fragments are held by the helper until the last one arrives; until then null is
            // returned and nothing is raised for the partial data.
            if (FragmentedMessageHelper.IsFragmentedType(message.MessageType))
            {
                var topicMessage = message as TopicMessageImpl;
                var completeMessage = theFragmentedMessageHelper.AddFragment(topicMessage);
                if (completeMessage != null)
                {
                    // The cast assumes the helper only ever returns topic messages; anything else
                    // throws InvalidCastException here.
                    message = (TopicMessageImpl)completeMessage;
                }
                else
                {
                    // not yet got a complete message to return, further fragments will be expected
                    return null;
                }
            }
            

            // A close request is the one message that ends the session; every other message goes
            // to the event and listeners.
            if (!(message is CloseRequestMessage))
            {
				// Non-topic messages reach the event as null because of the "as" cast, while
				// listeners below only get ITopicMessage instances.
				RaiseTopicMessageReceivedEvent(message as TopicMessageImpl, this);

				if (Listeners.Count > 0)
                {
                    if (message is ITopicMessage)
                    {
                        // Iterating a copy lets a listener add or remove listeners during the
                        // callback without invalidating the enumeration.
                        var eventPublisherListeners = Listeners.ToList();
                        foreach (var eventPublisherListener in eventPublisherListeners)
                        {
                            eventPublisherListener.MessageFromServer(this, message);
                        }
                    }
                }
			}
			else
			{
                // Socket notifications are turned off before the disconnect is raised, so the
                // socket's own close cannot report the same shutdown a second time.
                theSocketHandler.AllowSocketNotifications = false;
                IsConnected = false;
                // This goes through the shutdownNotified guard, so if a disconnect was already
                // reported the close message raises nothing more.
                ServerDisconnected(new ServerClosedEventArgs(ServerDetails, new DiffusionConnectorState(ServerConnectionState.Closed, null, "A 'close' message was received from the Diffusion server.")));
			}
            // The close message is still returned, so the caller can see that the session ended.
            return message;
        }

        /// <summary>
        /// This method is called when the Client has completed the connection process
        /// </summary>
        public override void ServerConnected()
        {
            LogService.Info();
            RaiseServerConnectedEvent(this);
            if (Listeners.Count > 0)
            {
                // Snapshot of the listener list, so callbacks may change Listeners while the loop
                // runs.
                var eventPublisherListeners = Listeners.ToList();
                foreach (var eventPublisherListener in eventPublisherListeners)
                {
                    eventPublisherListener.ServerConnected(this);
                }
            }
        }

        /// <summary>
        /// This method is called when the socket handler has closed the connection
        /// </summary>
        /// <param name="args">Close event arguments</param>
        public override void ServerDisconnected(ServerClosedEventArgs args)
        {
            // Only the first disconnect is reported; later calls from the socket, the SSL handler
            // or a close message are ignored.
            if (shutdownNotified)
                return;

			LogService.Info();
            
            // The flag is set before the event is raised, so a handler that triggers another
            // disconnect re-enters and returns at once.
            shutdownNotified = true;
			RaiseServerDisconnectedEvent(args, this);
			if (Listeners.Count > 0)
            {
                // Snapshot of the listener list, so callbacks may change Listeners while the loop
                // runs.
                var eventPublisherListeners = Listeners.ToList();
                foreach (var eventPublisherListener in eventPublisherListeners)
                {
                    eventPublisherListener.ServerDisconnected(this, args);
                }
            }
        }

        /// <summary>
        /// This method used to notify the listeners when the Server rejects the Clients credentials.
        /// </summary>
        /// <param name="args">Rejection event arguments</param>
        public void ServerRejectedCredentials(ServerRejectedCredentialsEventArgs args)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// This method usedto write a <see cref="DiffusionSessionMessage"/> message to the server
        /// </summary>
        /// <param name="message">The message to send</param>
        public void WriteMessage(IDataMessage message)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// This method is called when the Client has failed the connection process
        /// </summary>
        public override void ServerConnectionAttemptFailed(ServerClosedEventArgs args)
        {
			LogService.Info();
            // Unlike ServerDisconnected, this has no guard, so each failed attempt notifies again.
            RaiseServerConnectionAttemptFailedEvent(args, this);
            if (Listeners.Count > 0)
            {
                // Snapshot of the listener list, so callbacks may change Listeners while the loop
                // runs.
                var eventPublisherListeners = Listeners.ToList();
                foreach (var eventPublisherListener in eventPublisherListeners)
                {
                    eventPublisherListener.ServerConnectionFailed(this, args);
                }
            }
        }

        /// <summary>
        /// Creates the message parser
        /// </summary>
        protected override void CreateMessageParser()
        {
            MessageParser = new MessageToEventPublisherParser();
        }

		/// <summary>
		/// Create the buffer unpacker - typically in cae of changing protocol version
		///   will need new unpacker.
		/// </summary>
		protected override void CreateBuffers()
		{
			this.BufferUnpacker = new DiffusionBufferUnpacker(this, theTopicAliasMap);
		}

		/// <summary>
		/// Prints the type of client
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return "TCP";
		}

        #region TopicMessageHandler

        public virtual void Connect()
        {
            throw new NotImplementedException();
        }

        public virtual void Connect(params string[] topics)
        {
            throw new NotImplementedException();
        }

        public virtual void Connect(TopicSet topics)
        {
            throw new NotImplementedException();
        }

        public virtual ClientTransportType TransportType
        {
            get { throw new NotImplementedException(); }
        }

        string IDiffusionClientConnector.ClientId
        {
            get
            {
                return ClientId;
            }
            set
            {
                ClientId = value;
            }
        }

        public virtual TopicSet Topics
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public virtual bool AutoClientAcqRequired
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public virtual bool IsReconnected
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public virtual TopicAliasMap TopicAliasMap
        {
            get { throw new NotImplementedException(); }
        }

        public ITopicMessage CreateDeltaMessage(string topic)
        {
            throw new NotImplementedException();
        }

        public virtual ITopicMessage CreateDeltaMessage(string topic, int capacity)
        {
            throw new NotImplementedException();
        }

        public ITopicMessage CreateLoadMessage(string topic)
        {
            throw new NotImplementedException();
        }

        public ITopicMessage CreateLoadMessage(string topic, int capacity)
        {
            throw new NotImplementedException();
        }

        public void BeginWrite()
        {
            
        }

        public void EndWrite()
        {
            
        }

        public void SendBytes(byte[] bytes)
        {
            // Writes the raw bytes as they are; the caller supplies any framing or length field.
            WriteBufferToChannel(new ByteBuffer(bytes));
        }

        public virtual void Send(Messaging.Topic.TopicMessageImpl message)
        {
            throw new NotImplementedException();
        }

        public virtual void Subscribe(params string[] topics)
        {
            throw new NotImplementedException();
        }

        public virtual void Subscribe(TopicSet topics)
        {
            throw new NotImplementedException();
        }

        public void Subscribe(TopicSet topics, Action<Messaging.Topic.TopicMessageImpl> messageMethod)
        {
            throw new NotImplementedException();
        }

        public virtual void Unsubscribe(params string[] topics)
        {
            throw new NotImplementedException();
        }

        public virtual void Unsubscribe(TopicSet topics)
        {
            throw new NotImplementedException();
        }

        public virtual void ServerPing(ServerPingMessageImpl message)
        {
            throw new NotImplementedException();
        }

        public virtual void Fetch(TopicSet topics, params string[] headers)
        {
            throw new NotImplementedException();
        }

        public virtual void Fetch(string topic, params string[] headers)
        {
            throw new NotImplementedException();
        }

        public virtual void ServerItlAck(long timeout)
        {
            throw new NotImplementedException();
        }

        public virtual void ServerDeltaAck(long timeout)
        {
            throw new NotImplementedException();
        }

        public virtual bool Acknowledge(ITopicMessage message)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region IPingService
        public virtual void ClientPing(string timeStamp)
        {
            throw new NotImplementedException();
        }
        #endregion IPingService

        public virtual TopicListeners TopicListeners
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Get client Id from byte buffer
        /// </summary>
        /// <param name="response">Buffer from which to get Client Id</param>
        /// <returns>Client Id</returns>
        protected static string GetClientIdFromResponse(ByteBufferBase response)
        {
            byte theByte;
            var buffer = new ByteBuffer();

            // Reads until a zero terminator and consumes it, so the buffer is left on the next
            // byte. If no zero byte arrives, the read past the end depends on ByteBufferBase.Get.
            while ((theByte = response.Get()) != 0x00)
            {
                buffer.Put(theByte);
            }

            // Only the bytes written so far are decoded; buffer.Bytes may be larger than Length.
            return Encoding.UTF8.GetString(buffer.Bytes, 0, buffer.Length);
        }
    }
}
