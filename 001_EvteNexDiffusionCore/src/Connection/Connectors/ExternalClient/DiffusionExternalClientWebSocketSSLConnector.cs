/*
 * Runs the WebSocket connection over SSL. It hands the handshake, reads and writes to an
 * SSLConnectionHandler and reuses the plain WebSocket connector's request building, reply parsing
 * and framing. The handler calls back through the ISSLConnector members:
 * CreateSslRegistrationBuffer for the request and VerifyInitialResponse for the reply. The
 * handler's DataReceived event feeds ProcessMessage, and its ServerDisconnected event is reported
 * once and then detached. A new handler is built on each Reconnect, so SubscribeToEvents must
 * follow every construction.
 */
namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Net.Sockets;
    using System.Runtime.CompilerServices;

    using EvteNex.DiffusionCore.Buffering;
    using EvteNex.DiffusionCore.Connection.Connectors.SSLHelpers;
    using EvteNex.DiffusionCore.Connection.Interfaces;
    using EvteNex.DiffusionCore.Connection.Sockets;
    using EvteNex.DiffusionCore.Enums;
    using EvteNex.DiffusionCore.Logging;
    using EvteNex.DiffusionCore.Messaging;
    using EvteNex.DiffusionCore.Messaging.Ack;


    #endregion

    /// <summary>
    ///   Wrapper class to provide external access to connection.
    /// </summary>
    internal class DiffusionExternalClientWebSocketSSLConnector : DiffusionExternalClientWebSocketConnector,
                                                                  ISSLConnector
    {
        #region Fields

        /// <summary>
        /// Owns the SSL stream and serves all writes and the connected state; it is replaced on
        /// each reconnect.
        /// </summary>
        private SSLConnectionHandler theConnectionHandler;

        #endregion

        public DiffusionExternalClientWebSocketSSLConnector(ConnectionCapabilities connectionCapabilities,
            List<IServerConnectionListener> defaultListeners, IServerPingResponseListener pingListener,
            IServerAckListener ackListener, IServerDetails details)
                : base(connectionCapabilities.Subtract(ConnectionCapabilities.CLASSIC_ALL_CAPABILITIES), defaultListeners, pingListener, ackListener, details)
        {
            // The handler is built and subscribed before any connect can start.
            theConnectionHandler = new SSLConnectionHandler(this, ServerDetails);
            SubscribeToEvents();
        }

        #region Overrides of DiffusionExternalClientWebSocketConnector

        public override bool IsConnected
        {
            get
            {
                // The connected state comes from the SSL handler, not the socket.
                return theConnectionHandler.IsConnected;
            }
        }

        public override ClientTransportType TransportType
        {
            get
            {
                return ClientTransportType.WEBSOCKETSSL;
            }
        }

        /// <summary>
        /// Detaches the disconnect event first, so this close is not also reported by the handler.
        /// It then closes the SSL handler and the socket. The socket is closed in finally even when
        /// the SSL close throws, and listeners are told only when notify is set.
        /// </summary>
        public override void Disconnect(bool notify, ServerConnectionState serverState = ServerConnectionState.Closed)
        {
            LogService.Info(null);
            theConnectionHandler.ServerDisconnected -= TheConnectionHandlerOnServerDisconnected;
            theSocketHandler.AllowSocketNotifications = false;
            try
            {
                LogService.Info("Connection helper CLOSE");
                theConnectionHandler.Close();
            }
            catch (Exception e)
            {
                LogService.Error("Problem closing SslStream: " + e.Message);
            }
            finally
            {
                LogService.Info("Socket handler CLOSE");
                theSocketHandler.Close();
                if (notify)
                {
                    ServerDisconnected(new ServerClosedEventArgs(ServerDetails,
                        new DiffusionConnectorState(
                                serverState)));
                }
            }
        }

        public override void HandleConnect(SocketAsyncEventArgs args)
        {
            // The socket event arguments are not examined. The SSL handler runs the handshake with
            // a one-element array whose element is null when there is no additional data.
            theConnectionHandler.DoHandshake(new[] { AdditionalRegistrationData });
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
        /// Does nothing when not connected. The close request is written before the stream is torn
        /// down. Disconnect removes the handler again, which does nothing because removing a
        /// delegate that is not attached has no effect.
        /// </summary>
        public override void Close(bool notify, bool async, ServerConnectionState serverState = ServerConnectionState.Closed)
        {
            if (IsConnected)
            {
                // Detached first, so the server closing in answer is not reported instead of this close.
                theConnectionHandler.ServerDisconnected -= TheConnectionHandlerOnServerDisconnected;
                WriteMessage(new CloseRequestMessage(), true);
                Disconnect(notify, serverState);
            }
        }

        public override void WriteBufferToChannel(ByteBuffer buffer)
        {
            // Write failures are logged and not rethrown.
            try
            {
                theConnectionHandler.WriteToStream(buffer.Bytes);
            }
            catch (Exception e)
            {
                LogService.Fatal("Failed to write message to SSL stream: " + e);
            }
        }


        public override void EndWrite()
        {
            theConnectionHandler.EndWrite();
        }

        #endregion

        #region Implementation of ISSLConnector

        public TcpClient Client
        {
            get
            {
                // Taken from the inherited socket handler, the same one exposed by SocketHandler.
                return theSocketHandler.TcpClient;
            }
        }

        public IDiffusionClientConnector ClientConnector
        {
            get
            {
                return this;
            }
        }

        public ClientSocket SocketHandler
        {
            get
            {
                return theSocketHandler;
            }
        }

        public ISyncMessageHandler MessageHandler
        {
            get
            {
                return this;
            }
        }

        public ByteBuffer CreateSslRegistrationBuffer(string[] data)
        {
            return CreateRegistrationBuffer(data);
        }

        /// <summary>
        /// Returns true only for an OK code, yet ClientId and the protocol version are set from the
        /// reply whatever its code. A null buffer or any parsing exception returns false without
        /// reporting anything from this method.
        /// </summary>
        public bool VerifyInitialResponse(ByteBuffer responseBuffer)
        {
            bool success = true;

            if (responseBuffer == null)
            {
                return false;
            }

            try
            {
                ProcessInitialResponse(responseBuffer);
                ClientId = ConnectionResponse.Data;
                ServerProtocolVersion = ConnectionResponse.ResponseVersion;
                // Only code 100 connects; a rejection is reported as the plain WebSocket connector does.
                success = ConnectionResponse.ResponseCode == ConnectionResponse.ResponseOk;
                if (ConnectionResponse.ResponseCode == ConnectionResponse.ResponseConnectionRejected)
                {
                    ServerRejectedCredentials(Credentials);
                    ServerConnectionAttemptFailed(new ServerClosedEventArgs(ServerDetails, new DiffusionConnectorState(ServerConnectionState.Rejected)));
                }
            }
            catch (Exception)
            {
                success = false;
            }

            return success;
        }

        #endregion

        private void SubscribeToEvents()
        {
            theConnectionHandler.DataReceived += TheConnectionHandlerOnDataReceived;
            theConnectionHandler.ServerDisconnected += TheConnectionHandlerOnServerDisconnected;
        }

        private void TheConnectionHandlerOnDataReceived(object sender,
            SslResponseCompleteEventArgs args)
        {
            ProcessMessage(args.Buffer);
        }

        /// <summary>
        /// Synchronized locks on this instance, so disconnect events run one at a time; detaching
        /// itself stops later events from this handler being reported.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void TheConnectionHandlerOnServerDisconnected(object sender, ServerClosedEventArgs args)
        {
            theConnectionHandler.ServerDisconnected -= TheConnectionHandlerOnServerDisconnected;
            ServerDisconnected(args);
        }
    }
}
