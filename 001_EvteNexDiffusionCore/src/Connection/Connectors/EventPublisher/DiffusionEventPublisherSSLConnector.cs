namespace EvteNex.DiffusionCore.Connection.Connectors.EventPublisher
{
	using System;
	using System.Net.Sockets;
	using System.Runtime.CompilerServices;
	using System.Text;

    using BufferUnpacker;
    using Buffering;
	using Enums;
    using Connectors.SSLHelpers;
    using Connection.Interfaces;
    using Connection.Sockets;
    using Exceptions;
    using Logging;
    using Messaging;
    using Messaging.Topic;

    /// <summary>
	/// SSL connector for EventPublishers (Adapters)
	/// </summary>
	public class DiffusionEventPublisherSSLConnector : DiffusionEventPublisherConnector, ISSLConnector
	{
        #region Properties

        private SSLConnectionHandler theConnectionHandler;

        /// <summary>
        /// Get the TcpClient
        /// </summary>
        public TcpClient Client
        {
            get { return theSocketHandler.TcpClient; }
        }

        public ClientSocket SocketHandler
        {
            get { return theSocketHandler; }
        }

        /// <summary>
        /// Provide reference to the connector
        /// </summary>
        public IDiffusionClientConnector ClientConnector
        {
            get { return this; }
        }

        /// <summary>
        /// Provide reference to the message handler
        /// </summary>
        public ISyncMessageHandler MessageHandler
        {
            get { return this; }
        }
        #endregion Properties

        /// <summary>
		/// Constructor.
		/// </summary>
        /// <param name="capabilities">The capabilities required for this connection</param>
        public DiffusionEventPublisherSSLConnector(ConnectionCapabilities capabilities)
            : base(capabilities)
        {
        }

        /// <summary>
        /// Ensure the IsConnected method redirects to ConnectionHelper
        /// </summary>
        public override bool IsConnected
        {
            // The connection state comes only from the SSL handler; the setter ignores its value,
            // so IsConnected = false in the base class has no effect here.
            get { return theConnectionHandler.IsConnected; }
            set { }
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
        /// Override to change socket type
        /// </summary>
        public override void CreateSocket()
        {
            // The handler is always created, but socket and data events are wired only when
            // ServerDetails is TcpSslServerDetailsImpl; otherwise theSocketHandler is left as it
            // was.
            theConnectionHandler = new SSLConnectionHandler(this, ServerDetails);
            var secureDetails = ServerDetails as TcpSslServerDetailsImpl;
            if (secureDetails != null)
            {
                theSocketHandler = new ClientSocket(this) { ServerDetails = secureDetails, Host = secureDetails.Host, Port = secureDetails.Port };
                theSocketHandler.ConnectionFailed += TheSocketHandlerConnectionFailed;
                theSocketHandler.ConnectionClosed += TheSocketHandlerConnectionClosed;

                // Incoming SSL data goes through ProcessMessage rather than the socket's own
                // receive path.
                theConnectionHandler.DataReceived += TheConnectionHandlerOnDataReceived;
                theConnectionHandler.ServerDisconnected += TheConnectionHandlerOnServerDisconnected;
            }
        }

        private void TheConnectionHandlerOnDataReceived(object sender, SslResponseCompleteEventArgs args)
        {
            ProcessMessage(args.Buffer);
        }

        /// <summary>
        /// Synchronized on this instance, so two disconnects cannot run together; the handler also
        /// unsubscribes itself so it fires at most once.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        void TheConnectionHandlerOnServerDisconnected(object sender, ServerClosedEventArgs args)
        {
            // Prevent reentrancy, especially on disconnect of server
            theConnectionHandler.ServerDisconnected -= TheConnectionHandlerOnServerDisconnected;
            ServerDisconnected(args);
        }

        /// <summary>
        /// Set the socket connect args - typically to set the device for receiving messages
        /// </summary>
        public override void HandleConnect(SocketAsyncEventArgs args)
        {
            // Establish the SSL connection

            // Connect the SslStream to the underlying stream
            theConnectionHandler.DoHandshake(null);
        }

        /// <summary>
        /// Send a payload message to Diffusion
        /// </summary>
        /// <param name="message"></param>
        public override void Send(ITopicMessage message)
        {
            if (message != null)
            {
                // A message that is not a MessageImpl becomes null after the cast and is passed to
                // WriteMessage as null.
                WriteMessage(message as MessageImpl, true);
            }
        }

        /// <summary>
        /// Override to allow SSL to write its own message straight to stream
        /// </summary>
        /// <param name="buffer"></param>
        public override void WriteBufferToChannel(ByteBuffer buffer)
        {
            try
            {
                // Writes go straight to the SSL stream; a failure is logged and not rethrown, so
                // callers cannot see that the write failed.
                theConnectionHandler.WriteToStream(buffer.Bytes);
            }
            catch (Exception ex)
            {
                LogService.Fatal("Failed to write message to SSL stream: " + ex);
            }
        }

        /// <summary>
        /// Closes the connection to Diffusion
        /// </summary>
        public override void Close(bool notify, bool async, ServerConnectionState serverState = ServerConnectionState.Closed)
        {
            // Nothing is sent or closed unless the SSL handler reports a live connection, so Close
            // on a closed connection does nothing.
            if (IsConnected)
            {
                // The close request is written before the stream is torn down, so the server is
                // told why the connection ends.
                WriteMessage(new CloseRequestMessage(), true);
                Disconnect(notify, serverState);
            }
        }
        
        /// <summary>
        /// Disconnects the scoket
        /// </summary>
        /// <param name="notify">Defines whether notifications should be raised</param>
        public override void Disconnect(bool notify, ServerConnectionState serverState = ServerConnectionState.Closed)
        {
            LogService.Info();
            // The handler is unsubscribed first, so closing the stream below does not also raise a
            // disconnect through TheConnectionHandlerOnServerDisconnected.
            theConnectionHandler.ServerDisconnected -= TheConnectionHandlerOnServerDisconnected;

			theSocketHandler.AllowSocketNotifications = false;
            
            try
            {
                LogService.Info("Connection helper CLOSE");
                // A failure closing the SSL stream is only logged; the finally block still closes
                // the socket.
                theConnectionHandler.Close();
            }
            catch (Exception ex)
            {
                LogService.Error("Problem closing SslStream: " + ex.Message);
            }
            finally
            {
                LogService.Info("Socket handler CLOSE");
                theSocketHandler.Close();
                // When notify is false, only the logs record the disconnect, as on the rejection
                // paths in VerifyInitialResponse.
                if (notify)
                    ServerDisconnected(new ServerClosedEventArgs(ServerDetails, new DiffusionConnectorState(serverState, null)));
            }
        }

        public override void ProcessInitialResponse(ByteBuffer response)
        {
            // Unlike the base class, this does not raise ServerConnected; only the client id is
            // recorded.
            ClientId = GetClientIdFromResponse(response);
        }

        /// <summary>
        /// Prints the type of client
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return "TCPSSL";
        }

        /// <summary>
        /// Creates the SSL Registration Buffer to be sent to the Diffusoin server
        /// </summary>
        /// <param name="data">The data to be included</param>
        /// <returns>The SSL registration buffer</returns>
        public ByteBuffer CreateSslRegistrationBuffer(string[] data)
        {
            try
            {
                var registrationBuffer = new ByteBuffer();
                ConnectionProtocol.PutProtocolHeader(registrationBuffer);
                registrationBuffer.Put(ConnectionTypes.eventPublisher);
                // Always writes the byte 7 right after the connection type in the registration
                // header.
                registrationBuffer.Put(ConnectionProtocol.connectCapabilitiesByte);

                if ((Credentials != null) && (!string.IsNullOrEmpty(Credentials.UserName)))
                {
                    // The outer check already requires a user name, so found is always true and
                    // the record delimiter is always written.
                    bool found = false;
                    if (!string.IsNullOrEmpty(Credentials.UserName))
                    {
                        registrationBuffer.PutUTF(Credentials.UserName);
                        found = true;
                    }
                    // The field delimiter is written even when there is no password, which leaves
                    // an empty password field.
                    registrationBuffer.Put(MessageBase.FIELD_DELIMITER);
                    if (!string.IsNullOrEmpty(Credentials.Password))
                    {
                        registrationBuffer.PutUTF(Credentials.Password);
                        found = true;
                    }
                    if (found)
                    {
                        registrationBuffer.Put(MessageBase.RECORD_DELIMITER);
                    }
                }

                bool needsDelimiter = false;
                // Only data[0] is checked for null; an empty array throws
                // IndexOutOfRangeException, which the catch wraps as DiffusionConnectionException.
                if ((data != null) && (data[0] != null))
                {
                    foreach (var datum in data)
                    {
                        // Values are separated by the field delimiter, with none before the first;
                        // for example {"a","b"} gives a, delimiter, b.
                        if (needsDelimiter)
                        {
                            registrationBuffer.Put(MessageBase.FIELD_DELIMITER);
                        }
                        else
                        {
                            needsDelimiter = true;
                        }
                        registrationBuffer.Put(Encoding.UTF8.GetBytes(datum));
                    }
                }

                registrationBuffer.Put(endOfMessage);

                return registrationBuffer;
            }
            catch (Exception e)
            {
                throw new DiffusionConnectionException("Unable to create registration buffer: ", e);
            }
        }

	    /// <summary>
        /// This method process the response received from Diffusion during the SSL handshake. The response is inspected to 
        /// determine if its been accepted or rejected.
        /// </summary>
        /// <param name="responseBuffer">The response string from the handshake</param>
        public bool VerifyInitialResponse(ByteBuffer responseBuffer)
        {
            string responseDetail = string.Empty;
            // On success the client id is read first, then any bytes left in the handshake buffer
            // are passed to the unpacker, so messages that came in with the reply are not lost.
            if (VerifyInitialResponse(responseBuffer, ref responseDetail))
            {
                ProcessInitialResponse(responseBuffer);
                if (responseBuffer.HasRemaining)
                {
                    BufferUnpacker.Unpack(responseBuffer.GetRemainder(), theMessageLengthSize);
                }
                return true;
            }

            // The byte at index 2 of the reply tells a credentials rejection ('o') from other
            // refusals; both paths close without notifying listeners.
            var responseCode = responseBuffer[2];
            if (responseCode == ConnectionResponse.ResponseConnectionRejected) 
            {
                LogService.Fatal("Diffusion has rejected connection - possible invalid username or password");
                Close(false, true, ServerConnectionState.Closed);
            } 
            else 
            {
                LogService.Fatal("Diffusion has refused connection, error detail: '" + responseDetail + "'");
                Close(false, true, ServerConnectionState.Closed);
            }
            return false;
        }

    }
}
