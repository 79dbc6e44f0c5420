using System;
using System.Collections.Generic;
using System.Net.Sockets;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Connection.Connectors.SSLHelpers;
using EvteNex.DiffusionCore.Connection.Interfaces;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Logging;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Ack;
using EvteNex.DiffusionCore.Connection;
using EvteNex.DiffusionCore.Connection.Sockets;

namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient
{
    /// <summary>
    /// The SSL connector for web sockets.
    /// </summary>
    internal class DiffusionExternalClientHttpSSLDuplexConnector : DiffusionExternalClientHttpDuplexConnector, ISSLConnector
    {
        private SSLConnectionHandler theConnectionHandler;

        /// <summary>
        /// Initializes a new instance of the <see cref="DiffusionExternalClientHttpSSLDuplexConnector"/> class.
        /// </summary>
        public DiffusionExternalClientHttpSSLDuplexConnector()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiffusionExternalClientHttpSSLDuplexConnector"/> class.
        /// </summary>
        /// <param name="connectionCapabilities">The connection capabilities.</param>
        /// <param name="defaultListeners">The default listeners.</param>
        /// <param name="pingListener">The ping listener.</param>
        /// <param name="ackListener">The ACK listener.</param>
        /// <param name="details">The details.</param>
        public DiffusionExternalClientHttpSSLDuplexConnector(
            ConnectionCapabilities connectionCapabilities,
            List<IServerConnectionListener> defaultListeners,
            IServerPingResponseListener pingListener,
            IServerAckListener ackListener,
            ServerDetailsImpl details)
            : base(connectionCapabilities, defaultListeners, pingListener, ackListener, details)
        {
            theConnectionHandler = new SSLConnectionHandler(this, ServerDetails);
            SubscribeToEvents();
        }

        /// <summary>
        /// Gets a value indicating whether this instance is connected.
        /// </summary>
        /// <value><c>true</c> if this instance is connected; otherwise, <c>false</c>.</value>
        public override bool IsConnected
        {
            get { return theConnectionHandler.IsConnected; }
        }

        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>The type.</value>
        public override ClientTransportType TransportType
        {
            get { return ClientTransportType.HTTPSSL; }
        }

        /// <summary>
        /// Disconnects the specified notify.
        /// </summary>
        /// <param name="notify">if set to <c>true</c> notify that a disconnect has occurred.</param>
        /// <param name="serverState">State of the server.</param>
        public override void Disconnect(bool notify, ServerConnectionState serverState = ServerConnectionState.Closed)
        {
            LogService.Info();

            // The handler is detached first so closing the SSL stream below does not raise a
            // second disconnect notification through this connector.
            theConnectionHandler.ServerDisconnected -= TheConnectionHandlerOnServerDisconnected;

            // Socket notifications are switched off before closing so the socket's own close
            // events do not report this deliberate disconnect.
            theSocketHandler.AllowSocketNotifications = false;

            try
            {
                
                try
                {
                    LogService.Info("Connection helper CLOSE");
                    // A failure closing the SSL stream is only logged; the finally block still
                    // closes the socket and sends any notification.
                    theConnectionHandler.Close();
                }
                catch (Exception ex)
                {
                    LogService.Error("Problem closing SslStream: " + ex.Message);
                }

            }
            finally
            {
                LogService.Info("Socket handler CLOSE");
                theSocketHandler.Close();
                if (notify)
                    ServerDisconnected(new ServerClosedEventArgs(ServerDetails, new DiffusionConnectorState(serverState)));
            }
        }

        /// <summary>
        /// Handles the connect.
        /// </summary>
        /// <param name="args">The args.</param>
        public override void HandleConnect(SocketAsyncEventArgs args)
        {
            // Registration runs through the SSL handler once the TLS link is up; the handler
            // builds the request with CreateSslRegistrationBuffer.
            theConnectionHandler.DoHandshake(new[] {AdditionalRegistrationData});
        }
        /// <summary>
        /// A closed SSL handler reads no more, so a fresh one is built and subscribed first.
        /// </summary>
        public override void Reconnect(string clientId)
        {
            theConnectionHandler = new SSLConnectionHandler(this, ServerDetails);
            SubscribeToEvents();
            base.Reconnect(clientId);
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        /// <param name="notify">if set to <c>true</c> [notify].</param>
        /// <param name="async">if set to <c>true</c> [async].</param>
        /// <param name="serverState">State of the server.</param>
        public override void Close(bool notify, bool async, ServerConnectionState serverState = ServerConnectionState.Closed)
        {
            if (IsConnected)
            {
                // The close request is always written asynchronously here, whatever the async
                // argument says. The handler is detached first, so the server closing in answer is
                // not reported instead of this close.
                theConnectionHandler.ServerDisconnected -= TheConnectionHandlerOnServerDisconnected;
                WriteMessage(new CloseRequestMessage(), true);
                Disconnect(notify, serverState);
            }
        }

        #region ISSLConnector Implementation

        /// <summary>
        /// Gets the client.
        /// </summary>
        /// <value>The client.</value>
        public System.Net.Sockets.TcpClient Client
        {
            get { return theSocketHandler.TcpClient; }
        }

        /// <summary>
        /// Gets the client connector.
        /// </summary>
        /// <value>The client connector.</value>
        public IDiffusionClientConnector ClientConnector
        {
            get { return this; }
        }

        /// <summary>
        /// Gets the socket handler.
        /// </summary>
        /// <value>The socket handler.</value>
        public ClientSocket SocketHandler
        {
            get { return theSocketHandler; }
        }

        /// <summary>
        /// Gets the message handler.
        /// </summary>
        /// <value>The message handler.</value>
        public ISyncMessageHandler MessageHandler
        {
            get { return this; }
        }

        /// <summary>
        /// Writes the buffer to channel.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        public override void WriteBufferToChannel(ByteBuffer buffer)
        {
            try
            {
                theConnectionHandler.WriteToStream(buffer.Bytes);
            }
            catch (Exception ex)
            {
                LogService.Fatal("Failed to write message to SSL stream: " + ex);
            }
        }

        /// <summary>
        /// Ends the write.
        /// </summary>
        public override void EndWrite()
        {
            theConnectionHandler.EndWrite();
        }
        #endregion 


        #region Implementation of HTTPS external client connector

        /// <summary>
        /// Creates the SSL registration buffer.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>ByteBuffer.</returns>
        public ByteBuffer CreateSslRegistrationBuffer(string[] data)
        {
            return CreateRegistrationBuffer(data);
        }
        /// <summary>
        /// Verifies the initial response.
        /// </summary>
        /// <param name="response">The actual socket.</param>
        /// <returns><c>true</c> if the response is valid, <c>false</c> otherwise.</returns>
        public new bool VerifyInitialResponse(ByteBuffer response)
        {
            if (!HasValidHeader(response))
            {
                // Code 111 (0x6f) at byte 2 rejects the credentials, as over HTTP.
                if (response[2] == ConnectionResponse.ResponseConnectionRejected)
                {
                    ServerRejectedCredentials(Credentials);
                    ServerConnectionAttemptFailed(new ServerClosedEventArgs(ServerDetails, new DiffusionConnectorState(ServerConnectionState.Rejected)));
                }
                return false;
            }
            int messageLengthSize = 0;
            ClientId = ConnectionUtils.ProcessConnectionResponse(response.GetRemainder(), ref messageLengthSize);
            ClientId = ClientId.TrimEnd(new[] { '\0', '\r', '\n' });
            ServerProtocolVersion = ConnectionResponse.ResponseVersion;

            return true;
        }

        #endregion

        private void SubscribeToEvents()
        {
            theConnectionHandler.DataReceived += TheConnectionHandlerOnDataReceived;
            theConnectionHandler.ServerDisconnected += TheConnectionHandlerOnServerDisconnected;
        }

        private void TheConnectionHandlerOnDataReceived(object sender, SslResponseCompleteEventArgs args)
        {
            ProcessMessage(args.Buffer);
        }


        /// <summary>
        /// Synchronized stops two threads from both reporting the disconnect; the handler detaches
        /// itself so only the first report goes through.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private void TheConnectionHandlerOnServerDisconnected(object sender, ServerClosedEventArgs args)
        {
            theConnectionHandler.ServerDisconnected -= TheConnectionHandlerOnServerDisconnected;
            ServerDisconnected(args);
        }
    }
}
