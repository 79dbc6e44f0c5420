using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.BufferUnpacker;
using EvteNex.DiffusionCore.Connection.Interfaces;
using EvteNex.DiffusionCore.Connection.Sockets;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Logging;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Ack;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.ExtensionMethods;
using EvteNex.DiffusionCore.Connection;

namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient
{
    /// <summary>
    /// Class DiffusionExternalClientHttpDuplexConnector.
    /// </summary>
    internal class DiffusionExternalClientHttpDuplexConnector : DiffusionExternalClientTcpConnector
    {
        /// <summary>
        /// Gets the server URI.
        /// </summary>
        /// <value>The server URI.</value>
        private Uri ServerUri { get; set; }

        /// <summary>
        /// The handshake string
        /// </summary>
        public static string handshakeString = "Diffusion Duplex Connection";
        /// <summary>
        /// The connect external client HTTP
        /// </summary>
        protected const byte ConnectExternalClientHttp = 16;
        /// <summary>
        /// The HTTP200 string
        /// </summary>
        public static string http200String = "HTTP/1.1 200 OK";
        /// <summary>
        /// The HTTP identifier string
        /// </summary>
        public static string httpIdString = "ClientID:";
        /// <summary>
        /// The HTTP transfer encoding string
        /// </summary>
        public static string httpTransferEncodingString = "transfer-encoding";
        /// <summary>
        /// The HTTP chunked encoding
        /// </summary>
        public static string httpChunkedEncoding = "chunked";

        /// <summary>
        /// Initializes a new instance of the <see cref="DiffusionExternalClientHttpDuplexConnector" /> class.
        /// </summary>
        public DiffusionExternalClientHttpDuplexConnector()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiffusionExternalClientHttpDuplexConnector"/> class.
        /// </summary>
        /// <param name="connectionCapabilities">The connection capabilities.</param>
        /// <param name="defaultListeners">The default listeners.</param>
        /// <param name="pingListener">The ping listener.</param>
        /// <param name="ackListener">The ACK listener.</param>
        /// <param name="details">The details.</param>
        public DiffusionExternalClientHttpDuplexConnector(
            ConnectionCapabilities connectionCapabilities,
            List<IServerConnectionListener> defaultListeners,
            IServerPingResponseListener pingListener,
            IServerAckListener ackListener,
            ServerDetailsImpl details)
            : base(connectionCapabilities, defaultListeners, pingListener, ackListener, details)
        {
        }

        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>The type.</value>
        public override ClientTransportType TransportType
        {
            get { return ClientTransportType.HTTP; }
        }

        /// <summary>
        /// Creates the registration buffer.
        /// </summary>
        /// <param name="data">Additional data to send.</param>
        /// <returns>ByteBuffer.</returns>
        protected ByteBuffer CreateRegistrationBuffer(string[] data)
        {
            ByteBuffer buffer = new ByteBuffer();
            
            // The request line takes only the URI path, so any query string on the server URL is
            // not sent; the Host header below always carries the port, even the default one.
            var httpHeader = string.Format("POST {0} {1}", ServerUri.AbsolutePath, HttpConstants.httpVersion);

            PutTerminatedBytes(buffer, httpHeader);

            PutTerminatedBytes(buffer, "User-Agent: DiffusionClient");
            httpHeader = string.Format("Host: {0}:{1}", ServerUri.Host, ServerUri.Port);
            PutTerminatedBytes(buffer, httpHeader);
            PutTerminatedBytes(buffer, "Transfer-Encoding: chunked");
            httpHeader = string.Format("{0}: {1}", HttpConstants.methodHeader,
                                       HttpConstants.duplexCommand);
            PutTerminatedBytes(buffer, httpHeader);
            httpHeader = string.Format("{0}: {1}", HttpConstants.typeHeader,
                                       ConnectionTypes.httpTypeDotnet);
            PutTerminatedBytes(buffer, httpHeader);
            httpHeader = string.Format("{0}: {1}", HttpConstants.versionHeader,
                                       ConnectionProtocol.protocolVersion);
            PutTerminatedBytes(buffer, httpHeader);
            httpHeader = string.Format("{0}: {1}", HttpConstants.capabilitiesHeader,
                                       Convert.ToString(theConnectionCapabilities.AsByte()));
            PutTerminatedBytes(buffer, httpHeader);
            // Credentials are sent only when a user name is present; a password alone is never
            // sent.
            if (Credentials != null && !string.IsNullOrEmpty(Credentials.UserName))
            {
                PutTerminatedBytes(buffer, HttpConstants.usernameHeader + ": " + Credentials.UserName);
                PutTerminatedBytes(buffer, HttpConstants.passwordHeader + ": " + Credentials.Password);
            }
            if (Topics.Count > 0)
            {
                // The header value is whatever Topics turns into as text, and the header is left
                // out entirely when there are no topics.
                PutTerminatedBytes(buffer, HttpConstants.topicHeader + ": " + Topics);
            }

            //We added additional headers before. Should actually have used additional data.
            if (data != null)
            {
                //All we are able to send today is ClientId
                //More headers can be done when we start to need them
                
                PutTerminatedBytes(buffer, HttpConstants.clientIdHeader + ": " + ClientId);
            }

            // A blank line ends the HTTP headers; every header before it must already be
            // CRLF-terminated by PutTerminatedBytes.
            buffer.Put(HttpUtils.crlf);

            // This "0" and its CRLF follow the header block as the first body bytes of the chunked
            // request; the registration therefore ends with a zero-length chunk marker rather than
            // message data.
            buffer.Put(Encoding.UTF8.GetBytes("0"));
            buffer.Put(HttpUtils.crlf);

            // Flip sets the limit to the bytes written and the position to zero, so the caller
            // sends exactly the registration and nothing after it.
            buffer.Flip();
            return buffer;
        }

        /// <summary>
        /// Creates the buffers.
        /// </summary>
        protected override void CreateBuffers()
        {
            BufferUnpacker = new DiffusionChunkedBufferUnpacker(this, theTopicAliasMap);
            BufferUnpacker.InputBuffer = new ByteBuffer();
        }

        /// <summary>
        /// Handles the connect.
        /// </summary>
        public override void HandleConnect(SocketAsyncEventArgs args)
        {
            if (args.SocketError == SocketError.Success)
            {
                // Registration runs synchronously on the connect callback; a null result means the
                // send or receive failed or returned no bytes, which is reported as a timeout.
                theInitialResponse = GetInitialResponse(theSocketHandler);
                if (theInitialResponse != null)
                {
                    ProcessInitialResponse();
                }
                else
                {
                    ServerConnectionAttemptFailed(
                        new ServerClosedEventArgs(ServerDetails,
                                                  new DiffusionConnectorState(ServerConnectionState.Failed,
                                                                              SocketError.TimedOut)));
                }
            }
            else
            {
                ServerConnectionAttemptFailed(
                    new ServerClosedEventArgs(ServerDetails,
                                              new DiffusionConnectorState(ServerConnectionState.Failed)));
            }
        }

        /// <summary>
        /// Gets the initial response.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <returns>ByteBuffer.</returns>
        public override ByteBuffer GetInitialResponse(ClientSocket client)
        {
            // An empty AdditionalRegistrationData passes null as the data array, so no ClientID
            // header is written; a non-empty value adds that header.
            return !string.IsNullOrEmpty(AdditionalRegistrationData) ? 
                WriteRegistrationHeader(ConnectExternalClientHttp, client, null, AdditionalRegistrationData) : 
                WriteRegistrationHeader(ConnectExternalClientHttp, client, null);
        }

        /// <summary>
        /// Writes the registration header.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="clientSocket">The client socket.</param>
        /// <param name="data">The data.</param>
        /// <returns>System.Byte[][].</returns>
        public override ByteBuffer WriteRegistrationHeader(byte type, ClientSocket clientSocket, params string[] data)
        {
            ByteBuffer buffer = CreateRegistrationBuffer(data);

            int sentBytes = -1;

            try
            {
                // A failed send is only logged; the method still goes on to wait for a reply,
                // which then times out or fails.
                sentBytes = clientSocket.RawSocket.Send(buffer.Bytes);
                LogService.Info(string.Format("Registration bytes sent, ({0} bytes)", sentBytes));
            }
            catch (Exception ex)
            {
                LogService.Error("Sending registration bytes: " + ex);
            }

            // Receives go on until the reply of at most 65536 bytes is whole; anything the server
            // sends later is left to the receive loop started below.
            byte[] receiveBytes = new byte[65536];

            int receivedBytesCount;
            try
            {
                var originalReceiveTimeout = clientSocket.RawSocket.ReceiveTimeout;
                // The connection timeout applies only to this first receive; the original timeout
                // is restored before the receive loop starts so later reads are not cut short.
                clientSocket.RawSocket.ReceiveTimeout = ServerDetails.ConnectionTimeout;

                LogService.Info("About to receive registration response bytes");
                receivedBytesCount = ReceiveReply(clientSocket.RawSocket, receiveBytes, IsInitialResponseComplete);
                LogService.Info(string.Format("Registration response bytes received, ({0} bytes)", receivedBytesCount));

                clientSocket.RawSocket.ReceiveTimeout = originalReceiveTimeout; 
                // The receive loop starts only after the handshake reply has been read here, so
                // those bytes are not consumed twice.
                clientSocket.StartReceiveLoop();
            }
            catch (SocketException ex)
            {
                LogService.Fatal("Exception when processing registration header: " + ex);
                return null;
            }

            // Zero bytes means the server closed the connection before replying, treated the same
            // as a failure.
            return receivedBytesCount <= 0 ?
                null :
                new ByteBuffer(receiveBytes, receivedBytesCount);
        }

        /// <summary>
        /// Does this response have a valid HTTP header in it
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns>returns true if the reponse has a valid HTTP/1.1 200 OK header</returns>
        public bool HasValidHeader(ByteBuffer response)
        {
            if (response != null)
            {
                try
                {
                    String line = HttpUtils.ReadHttpHeader(response);
                    // The status line must match exactly, ignoring case; any other status, such as
                    // a redirect, fails the check.
                    if (!line.Equals(http200String, StringComparison.CurrentCultureIgnoreCase))
                    {
                        throw new DiffusionAPIException("Response is not HTTP 1/1 200 OK: " + line);
                    }
                    var foundTransferChunkedHeader = false;
                    line = HttpUtils.ReadHttpHeader(response);
                    while (line.Length > 0)
                    {
                        // The client ID prefix is matched case-sensitively, unlike the
                        // transfer-encoding header, which is lower-cased first.
                        if (line.StartsWith(httpIdString))
                        {
                            ClientId = line.Substring(httpIdString.Length).Trim();
                        }
                        if (!foundTransferChunkedHeader)
                        {
                            // The line is lower-cased only until the chunked header is found;
                            // ClientId has already been read from the original line above, so its
                            // case is kept.
                            line = line.ToLower();
                            foundTransferChunkedHeader = line.StartsWith(httpTransferEncodingString) &&
                                                         line.IndexOf(httpChunkedEncoding, StringComparison.Ordinal) >
                                                         -1;
                        }
                        line = HttpUtils.ReadHttpHeader(response);
                    }

                    if (!foundTransferChunkedHeader)
                    {
                        throw new DiffusionAPIException("Missing response header: " + httpTransferEncodingString + ":" +
                                                        httpChunkedEncoding);
                    }
                    // After the blank line that ends the headers, one more line is consumed, which
                    // is taken to be the chunk-size line, leaving the buffer at the chunk data.
                    HttpUtils.ReadHttpHeader(response);
                    return true;
                }
                catch (DiffusionAPIException logged)
                {
                    LogService.Critical(logged.Message);
                }
            }
            // Null input and any parse failure both return false; failures are logged rather than
            // thrown.
            return false;
        }

        /// <summary>
        /// Processes the initial response.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <exception cref="EvteNex.DiffusionCore.Exceptions.OutboundConnectionException"></exception>
        public override void ProcessInitialResponse(ByteBuffer response)
        {
            int messageLengthSize = 0;

            try
            {
                // Parsing starts from the position left by HasValidHeader, so the header check
                // must run first on the same buffer.
                ClientId = ConnectionUtils.ProcessConnectionResponse(response.GetRemainder(), ref messageLengthSize);
                // Trailing NULs and line breaks from the chunk framing are removed; if nothing is
                // left the connection is not reported as connected and no failure is raised.
                ClientId = ClientId.TrimEnd(new[] {'\0', '\r', '\n'});
                ServerProtocolVersion = ConnectionResponse.ResponseVersion;
                if (!string.IsNullOrEmpty(ClientId))
                {
                    ServerConnected();
                }
            }
            catch (OutboundConnectionException)
            {
                throw;
            }
        }

        /// <summary>
        /// Wraps the message buffer in a chunk of the chunked transfer encoding.
        /// </summary>
        /// <param name="messageBuffer">The message buffer.</param>
        /// <returns>ByteBuffer.</returns>
        public override ByteBuffer PreProcessBuffer(ByteBuffer messageBuffer)
        {
            int chunkLength = messageBuffer.Limit;
            // Chunk sizes are hex text; e.g. a 300-byte message gets the prefix "12C" followed by
            // CRLF, then the data and a closing CRLF.
            byte[] chunkLengthBytes = Encoding.UTF8.GetBytes(StringExtensions.IntToHexString(chunkLength));
            ByteBuffer chunk = new ByteBuffer();
            chunk.Put(chunkLengthBytes);
            chunk.Put(HttpUtils.crlf);
            chunk.Put(messageBuffer);
            chunk.Put(HttpUtils.crlf);
            chunk.Flip();
            return chunk;
        }

        /// <summary>
        /// Verifies the initial response.
        /// </summary>
        /// <param name="response">The response buffer.</param>
        /// <param name="errorString">The error string.</param>
        /// <returns><c>true</c> if the response is valid, <c>false</c> otherwise.</returns>
        public override bool VerifyInitialResponse(ByteBuffer response, ref string errorString)
        {
            return HasValidHeader(response);
        }

        private void ProcessInitialResponse()
        {
            string errorString = string.Empty;

            if (VerifyInitialResponse(theInitialResponse, ref errorString))
            {
                try
                {
                    ProcessInitialResponse(theInitialResponse);
                }
                catch (OutboundConnectionException ex)
                {
                    ConnectionState = ServerConnectionState.Failed;
                    ServerConnectionAttemptFailed(new ServerClosedEventArgs(ServerDetails,
                                                                            new DiffusionConnectorState(
                                                                                ServerConnectionState.Failed,
                                                                                null,
                                                                                ex.Message)));
                    Close(false, true);
                }
            }
            else
            {
                // The third byte of the raw reply is read as a status code; 0x6f means the server
                // rejected the credentials, which is reported without closing the socket.
                switch (theInitialResponse[2])
                {
                    case ConnectionResponse.ResponseConnectionRejected:
                        theSocketHandler.AllowSocketNotifications = false;
                        ConnectionState = ServerConnectionState.Rejected;
                        ServerRejectedCredentials(Credentials);
                        ServerConnectionAttemptFailed(new ServerClosedEventArgs(ServerDetails,
                                                                                new DiffusionConnectorState(
                                                                                    ServerConnectionState.Rejected, null,
                                                                                    errorString)));
                        break;

                    default:
                        ConnectionState = ServerConnectionState.Failed;
                        ServerConnectionAttemptFailed(new ServerClosedEventArgs(ServerDetails,
                                                                                new DiffusionConnectorState(
                                                                                    ServerConnectionState.Failed,
                                                                                    SocketError.ConnectionRefused)
                                                          ));
                        Close(false, true);
                        break;
                }
            }
        }

        /// <summary>
        /// Creates the socket.
        /// </summary>
        public override void CreateSocket()
        {
            var httpServerDetails = ServerDetails as HttpServerDetailsImpl;
            if (ServerDetails != null && httpServerDetails != null)
            {
                ServerUri = httpServerDetails.Url;
                theSocketHandler = new ClientSocket(this)
                    {
                        ServerDetails = httpServerDetails,
                        Host = ServerUri.Host,
                        Port = ServerUri.Port,
                        MaxBufferSize = ServerDetails.InputBufferSize,
                        TcpKeepAliveInterval = ServerDetails.TcpKeepAliveInterval
                    };


                theSocketHandler.ConnectionFailed += TheSocketHandlerConnectionFailed;
                theSocketHandler.ConnectionClosed += TheSocketHandlerConnectionClosed;
                theSocketHandler.DataReceived += TheSocketHandlerOnDataReceived;
            }
        }

        /// <summary>
        /// Raw message bytes go out in a chunk of their own, as every other message does.
        /// </summary>
        public override void SendBytes(byte[] bytes)
        {
            WriteBufferToChannel(PreProcessBuffer(new ByteBuffer(bytes)));
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        /// <param name="notify">if set to <c>true</c> [notify].</param>
        /// <param name="async">if set to <c>true</c> [async].</param>
        /// <param name="serverState">State of the server.</param>
        public override void Close(bool notify, bool async, ServerConnectionState serverState = ServerConnectionState.Closed)
        {
            // Nothing is sent or closed when not connected. Notifications are turned off first, so
            // the server closing in answer is not reported instead of this close.
            if (IsConnected)
            {
                theSocketHandler.AllowSocketNotifications = false;
                WriteMessage(new CloseRequestMessage(), async);
                Disconnect(notify, serverState);
            }
        }

        /// <summary>
        /// Processes the whole input buffer.
        /// </summary>
        public override void DoBufferUnpack(ByteBuffer buffer)
        {
            try
            {
                String line = HttpUtils.ReadHttpHeader(buffer);
                // A repeated 200 status line in received data is skipped as a whole; other data is
                // rewound to the start so the header read does not consume message bytes.
                if (line.Equals(http200String, StringComparison.CurrentCultureIgnoreCase))
                {
                    return;
                }
                buffer.Position = 0;
                base.DoBufferUnpack(buffer);
            }
            catch (Exception ex)
            {
            	// An underflow means the buffer holds only part of a frame, which is expected, so
            	// it is not logged.
            	if (!(ex is BufferUnderflowException))
                {
                    LogService.Warning("Reading HTTP header: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// A reply that is not HTTP is whole as it stands; an HTTP reply is whole once its headers,
        /// the chunk-size line and that chunk with its closing CRLF have arrived.
        /// </summary>
        private static bool IsInitialResponseComplete(byte[] response, int count)
        {
            if (response[0] != 'H')
            {
                return true;
            }
            // One character for each byte, so indexes in the text are indexes in the bytes.
            string text = Encoding.ASCII.GetString(response, 0, count);
            int headersEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            int sizeEnd = headersEnd < 0 ? -1 : text.IndexOf("\r\n", headersEnd + 4, StringComparison.Ordinal);
            int size;
            return sizeEnd >= 0
                   && int.TryParse(text.Substring(headersEnd + 4, sizeEnd - headersEnd - 4).Trim(),
                                   System.Globalization.NumberStyles.HexNumber, null, out size)
                   && count >= sizeEnd + 2 + size + 2;
        }

        private static byte[] GetBytes(string str)
        {
            return Encoding.UTF8.GetBytes(str);
        }

        private static void PutTerminatedBytes(ByteBufferBase buffer, string str)
        {
            buffer.Put(GetBytes(str));
            buffer.Put(HttpUtils.crlf);
        }
    }
}
