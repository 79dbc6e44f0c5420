/*
 * Connects a client to the server over a plain WebSocket by adding an HTTP upgrade handshake and
 * WebSocket framing to the inherited TCP connector. When the socket connects, HandleConnect calls
 * GetInitialResponse. That method sends the request built by CreateRegistrationBuffer and reads
 * the reply synchronously until IsHandshakeComplete sees a whole first frame.
 * ProcessInitialResponse then checks the upgrade line and the accept key, and reads the server's
 * version, response code and client id from that frame. theRequestKey links building the request
 * to checking the reply, so the request must be built first. After the handshake, SendBytes and
 * PreProcessBuffer rewrap each outgoing message as a WebSocket frame, and incoming bytes go to the
 * WebSocket unpacker and parser.
 */
namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Sockets;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography;
    using System.Text;

    using EvteNex.DiffusionCore.BufferUnpacker;
    using EvteNex.DiffusionCore.Buffering;
    using EvteNex.DiffusionCore.Connection.Connectors.SSLHelpers;
    using EvteNex.DiffusionCore.Connection.Interfaces;
    using EvteNex.DiffusionCore.Connection.Sockets;
    using EvteNex.DiffusionCore.Enums;
    using EvteNex.DiffusionCore.Exceptions;
    using EvteNex.DiffusionCore.Logging;
    using EvteNex.DiffusionCore.Messaging;
    using EvteNex.DiffusionCore.Messaging.Ack;


    #endregion

    internal class DiffusionExternalClientWebSocketConnector : DiffusionExternalClientTcpConnector
    {
        /// <summary>
        /// Base64 request key sent in the handshake. CreateRegistrationBuffer sets it, and
        /// ProcessInitialResponse reads it to derive the expected accept value, so each new
        /// handshake replaces it.
        /// </summary>
        protected string theRequestKey;

        /// <summary>
        /// Expected accept value: the request key joined with the WebSocket GUID, SHA-1 hashed and
        /// Base64 encoded in ProcessInitialResponse.
        /// </summary>
        protected string theResponseKey;

        /// <summary>
        /// The classic capabilities are subtracted from the requested set before it is passed to
        /// the TCP base, so only the remaining capabilities reach the base connector.
        /// </summary>
        public DiffusionExternalClientWebSocketConnector(ConnectionCapabilities connectionCapabilities, List<IServerConnectionListener> defaultListeners,
                                                         IServerPingResponseListener pingListener, IServerAckListener ackListener, IServerDetails details)
                : base(connectionCapabilities.Subtract(ConnectionCapabilities.CLASSIC_ALL_CAPABILITIES), defaultListeners, pingListener, ackListener, details)
        {
        }
        

        public override ClientTransportType TransportType
        {
            get
            {
                return ClientTransportType.WEBSOCKET;
            }
        }

        #region Overrides of TcpDuplexConnector

        protected override void CreateBuffers()
        {
            // The unpacker is given this connector and its topic alias map.
            BufferUnpacker = new WebSocketMessageBufferUnpacker(this, theTopicAliasMap);
        }

        public override void SendBytes(byte[] bytes)
        {
            // Raw bytes are wrapped in a ByteBuffer and reframed by PreProcessBuffer before they
            // reach the channel.
            WriteBufferToChannel(PreProcessBuffer(new ByteBuffer(bytes)));
        }        

        #endregion

        #region Overrides of DuplexConnectorBase

        protected override void CreateMessageParser()
        {
            MessageParser = new WebSocketMessageToClientParser();
        }
        
        /// <summary>
        /// The socket handler is built only when ServerDetails is a WebSocketServerDetailsImpl,
        /// which supplies host, port, buffer size and keep-alive interval; otherwise
        /// theSocketHandler keeps its existing value. The three event handlers are attached in
        /// either case.
        /// </summary>
        public override void CreateSocket()
        {
            if (ServerDetails != null)
            {
                var socketServerDetails = ServerDetails as WebSocketServerDetailsImpl;

                if (socketServerDetails != null)
                {
                    theSocketHandler = new ClientSocket(this)
                    {
                        ServerDetails = socketServerDetails,
                        Host = socketServerDetails.Host,
                        Port = socketServerDetails.Port,
                        MaxBufferSize = socketServerDetails.InputBufferSize,
                        TcpKeepAliveInterval = socketServerDetails.TcpKeepAliveInterval
                    };
                }
            }

            theSocketHandler.ConnectionFailed += TheSocketHandlerConnectionFailed;
            theSocketHandler.ConnectionClosed += TheSocketHandlerConnectionClosed;
            theSocketHandler.DataReceived += TheSocketHandlerOnDataReceived;
        }        

        /// <summary>
        /// Runs the handshake once the socket connect completes. Each failure path ends in
        /// ServerConnectionAttemptFailed: a socket error, no reply, an exception while parsing, a
        /// rejection, or any code other than OK.
        /// </summary>
        public override void HandleConnect(SocketAsyncEventArgs args)
        {
            if (args.SocketError == SocketError.Success)
            {
                try
                {
                    // Socket notifications stay off while the handshake reply is read
                    // synchronously, so the receive path does not also dispatch those bytes; they
                    // are switched back on only after an OK response.
                    theSocketHandler.AllowSocketNotifications = false;

                    theInitialResponse = GetInitialResponse(theSocketHandler);

                    if (theInitialResponse != null)
                    {
                        ProcessInitialResponse(theInitialResponse);

                        switch (ConnectionResponse.ResponseCode)
                        {
                            case ConnectionResponse.ResponseOk:
                                // On OK, the handshake data is the client id assigned by the
                                // server.
                                ClientId = ConnectionResponse.Data;
                                ServerProtocolVersion = ConnectionResponse.ResponseVersion;
                                ServerConnected();
                                theSocketHandler.AllowSocketNotifications = true;
                                break;

                            // A rejection is reported twice: to the credential listeners, and as a
                            // failed attempt in Rejected state that carries the code's message.
                            case ConnectionResponse.ResponseConnectionRejected:
                                ConnectionState = ServerConnectionState.Rejected;
                                ServerRejectedCredentials(Credentials);
                                ServerConnectionAttemptFailed(new ServerClosedEventArgs(ServerDetails,
                                    new DiffusionConnectorState(ServerConnectionState.Rejected,
                                        null, ConnectionResponse.GetResponseMessage(ConnectionResponse.ResponseCode))));
                                break;

                            // Any other code is reported as a failed attempt with
                            // SocketError.ConnectionRefused.
                            default:
                                ConnectionState = ServerConnectionState.Failed;
                                ServerConnectionAttemptFailed(new ServerClosedEventArgs(ServerDetails,
                                    new DiffusionConnectorState(ServerConnectionState.Failed, SocketError.ConnectionRefused,
                                        ConnectionResponse.GetResponseMessage(ConnectionResponse.ResponseCode))));

                                break;
                        }
                    }
                    else
                    {
                        ServerConnectionAttemptFailed(new ServerClosedEventArgs(ServerDetails,
                            new DiffusionConnectorState(ServerConnectionState.Failed)));
                    }
                }
                catch (Exception e)
                {
                    LogService.Fatal("Error when performing WebSocket handshake: " + e.Message);
                    ServerConnectionAttemptFailed(new ServerClosedEventArgs(ServerDetails,
                        new DiffusionConnectorState(ServerConnectionState.Failed)));
                }
            }
            else
            {
                ServerConnectionAttemptFailed(new ServerClosedEventArgs(ServerDetails,
                                                                        new DiffusionConnectorState(
                                                                                ServerConnectionState.Failed)));
            }
        }

        public override ByteBuffer GetInitialResponse(ClientSocket client)
        {
            // The client id parameter is requested only when AdditionalRegistrationData is
            // non-empty: a string becomes a one-element data array, while the literal null reaches
            // CreateRegistrationBuffer as a null array.
            if (!string.IsNullOrEmpty(AdditionalRegistrationData))
            {
                return WriteRegistrationHeader(0, client, AdditionalRegistrationData);
            }

            return WriteRegistrationHeader(0, client, null);
        }

        /// <summary>
        /// Parses the buffered reply in order: the HTTP status line, the headers, then the first
        /// WebSocket frame, which carries the server's connection response. Any mismatch throws
        /// DiffusionConnectionException; faults inside the frame are rethrown with a "(Connection
        /// response)" prefix.
        /// </summary>
        public override void ProcessInitialResponse(ByteBuffer response)
        {
            List<string> headers = HttpUtils.ReadHttpHeaders(response);

            // The first header line is the status line, and it must match the expected upgrade
            // response exactly.
            string responseLine = headers[0];

            if (!responseLine.Equals(Encoding.UTF8.GetString(WebSocketConstants.webSocketHttpResponseV10Bytes)))
            {
                throw new DiffusionConnectionException(string.Format("Illegal response: {0}", responseLine));
            }

            string acceptHeader = Encoding.UTF8.GetString(WebSocketConstants.websocketAcceptBytes);

            // The expected accept value is recomputed from the key this client sent, so
            // CreateRegistrationBuffer must have run for this same handshake.
            theResponseKey = theRequestKey + Encoding.UTF8.GetString(WebSocketConstants.websocketGuid);
            SHA1 sha = WebSocketConstants.httpSha1.Value;
            // The digest is read back from Hash after ComputeHash, which is why the return value
            // is not kept.
            sha.ComputeHash(Encoding.UTF8.GetBytes(theResponseKey));
            theResponseKey = Base64.Encode(sha.Hash);

            // Every header that begins with the accept name has its value trimmed and compared
            // with the expected key; any differing value fails the handshake.
            bool invalidResponse = headers.Where(header => header.StartsWith(acceptHeader)).Select(
                header => header.Substring(WebSocketConstants.websocketAcceptBytes.Length).Trim()).Any(
                    acceptValue => !acceptValue.Equals(theResponseKey));

            if (invalidResponse)
            {
                throw new DiffusionConnectionException("Received invalid WebSocket security key.");
            }

            try
            {
                // Reading continues at the buffer's current position, where the frame prefix byte
                // is expected right after the headers.
                byte frameByte = response.Get();
                if (frameByte != WebSocketConstants.v10FramePrefix)
                {
                    throw new DiffusionConnectionException(
                        "Did not receive WebSocket frame prefix.");
                }

                // Payload/no padding
                byte payload = response.Get();

                // Only the low seven bits hold the length; the extended-length markers switch to
                // the following two or eight bytes.
                long payloadLength = payload & 0x7f; // & 127

                if (payloadLength == WebSocketConstants.payloadLengthSize2)
                {
                    payloadLength = payloadLength << 8 | response.GetInt16();
                }

                if (payloadLength == WebSocketConstants.payloadLengthSize8)
                {
                    payloadLength = payloadLength | response.GetInt64();
                }

                // The payload holds one version character, a space, a three-character code and a
                // space, six bytes in all before the data. A 20-byte payload therefore leaves 14
                // bytes of client id.
                if (payloadLength < 6 || payloadLength - 6 > response.Limit)
                {
                    throw new DiffusionConnectionException(
                        string.Format("Invalid WebSocket payload length: {0}", payloadLength));
                }

                var responseVersion = new byte[1];
                response.Get(responseVersion);

                // The version is one character parsed as a number, so "4" gives 4; a non-digit
                // throws FormatException, which is rethrown as a connection exception.
                ConnectionResponse.ResponseVersion = Convert.ToInt32(Encoding.UTF8.GetString(responseVersion));

                // Space separator
                response.Get();

                // Get 3 chars
                var responseCode = new byte[3];
                response.Get(responseCode);

                // The three characters are parsed as a decimal byte, so "100" gives 100; text
                // above 255 throws OverflowException.
                ConnectionResponse.ResponseCode = Convert.ToByte(Encoding.UTF8.GetString(responseCode));

                // Space separator
                response.Get();

                // Read the remaining bytes as the response data
                var responseData = new byte[payloadLength - 6];
                response.Get(responseData);

                var responseStr = Encoding.UTF8.GetString(responseData);

                // An empty data section is refused because the data becomes the client id.
                if (!string.IsNullOrEmpty(responseStr))
                {
                    ConnectionResponse.Data = responseStr;
                }
                else
                {
                    throw new DiffusionConnectionException("Did not receive client id in handshake data.");
                }
            }
            catch (Exception e)
            {
                throw new DiffusionConnectionException("(Connection response) " + e.Message);
            }
        }

        #endregion

        /// <summary>
        /// Sends the registration request directly on the raw socket, then blocks until
        /// IsHandshakeComplete reports a full reply or the receive fails. The type argument is not
        /// used. A send failure is only logged, and the receive still runs. Returns null on a
        /// socket error or when no bytes arrive, which HandleConnect treats as a failed attempt.
        /// </summary>
        public override ByteBuffer WriteRegistrationHeader(byte type, ClientSocket clientSocket, params string[] data)
        {
            ByteBuffer registrationBuffer = CreateRegistrationBuffer(data);
            
            int sentBytes;

            try
            {
                sentBytes = clientSocket.RawSocket.Send(registrationBuffer.Bytes);
                LogService.Info(string.Format("Registration bytes sent, ({0} bytes)", sentBytes));
            }
            catch (Exception e)
            {
                LogService.Error("Sending registration bytes: " + e);
            }

            // The whole reply, headers and first frame together, is read into this 65536-byte
            // array.
            var headerResponse = new byte[65536];

            // synchronously
            int receivedBytes;

            try
            {
                // Temporarily change receive timeout on socket for registration
                var timeout = clientSocket.RawSocket.ReceiveTimeout;
                // The wait for the reply is bounded by the connection timeout.
                clientSocket.RawSocket.ReceiveTimeout = ServerDetails.ConnectionTimeout;
                LogService.Info("About to receive registration response bytes");
                receivedBytes = ReceiveReply(clientSocket.RawSocket, headerResponse, IsHandshakeComplete);
                LogService.Info(string.Format("Registration response bytes received, ({0} bytes)", receivedBytes));
                // The previous timeout is restored, and the normal receive loop starts only after
                // the reply is off the socket, so the loop does not read handshake bytes.
                clientSocket.RawSocket.ReceiveTimeout = timeout;

                // Start normal receive loop on client socket
                clientSocket.StartReceiveLoop();

            }
            catch (SocketException e)
            {
                LogService.Fatal("Exception when processing registration header: " + e);
                return null;
            }

            // A count of zero or less is reported as no response.
            if (receivedBytes <= 0)
            {
                return null;
            }

            return new ByteBuffer(headerResponse, receivedBytes);
        }

        /// <summary>
        /// Frames the message into a new buffer and flips it for writing; if framing throws, the
        /// error is logged and null is returned.
        /// </summary>
        public override ByteBuffer PreProcessBuffer(ByteBuffer messageBuffer)
        {
            var outputBuffer = new ByteBuffer();

            try
            {
                FrameMessageBuffer(messageBuffer, outputBuffer);
                outputBuffer.Flip();
                return outputBuffer;
            }
            catch (Exception e)
            {
                LogService.Error("Problem composing message to write: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Builds the HTTP upgrade request. Each call generates a fresh request key from the host,
        /// Base64 encodes it and stores it for ProcessInitialResponse. Connection parameters travel
        /// in the query string: the protocol version, the connection type, the capabilities as a
        /// decimal number, and optionally the topics, the client id, and a URL-escaped user name
        /// and password.
        /// </summary>
        protected ByteBuffer CreateRegistrationBuffer(string[] data)
        {
            theRequestKey = ClientIdGenerator.GenerateClientId(ServerDetails.Host);
            theRequestKey = Base64.Encode(Encoding.UTF8.GetBytes(theRequestKey));

            var registerBuffer = new ByteBuffer();

            var baseUri = ServerDetails.Url;

            registerBuffer.PutUTF("GET ");
            registerBuffer.PutUTF(baseUri.AbsolutePath);
            registerBuffer.PutUTF(string.Format("?{0}={1}", HttpConstants.versionHeader, ConnectionProtocol.protocolVersionString));
            registerBuffer.PutUTF(string.Format("&{0}=WN", HttpConstants.typeHeader));
            // AsByte is written as decimal text, so a capabilities byte of 5 appears as ca=5.
            registerBuffer.PutUTF(string.Format("&{0}={1}", HttpConstants.capabilitiesHeader,
                                                Convert.ToString(theConnectionCapabilities.AsByte())));


            if (Topics.Count > 0)
            {
                registerBuffer.PutUTF(string.Format("&{0}={1}", HttpConstants.topicHeader, Topics));
            }

            // The client id parameter is added only when a first data element is present; its
            // value is the connector's ClientId, not that element.
            if (data != null && data[0] != null)
            {
                registerBuffer.PutUTF(string.Format("&{0}={1}", HttpConstants.clientIdHeader, ClientId));
            }
            if (Credentials != null)
            {
                if (Credentials.UserName != null)
                {
                    registerBuffer.PutUTF(string.Format("&{0}={1}", HttpConstants.usernameHeader, Uri.EscapeDataString(Credentials.UserName)));
                }
                if (Credentials.Password != null)
                {
                    registerBuffer.PutUTF(string.Format("&{0}={1}", HttpConstants.passwordHeader, Uri.EscapeDataString(Credentials.Password)));
                }
            }

            // The request line ends with the HTTP version. Each header line after it ends with
            // CRLF, and one extra CRLF closes the header block.
            PutTerminatedString(registerBuffer, " " + HttpConstants.httpVersion);

            PutTerminatedBytes(registerBuffer, WebSocketConstants.upgradeBytes);
            PutTerminatedBytes(registerBuffer, WebSocketConstants.connectionBytes);
            PutTerminatedString(registerBuffer,
                                string.Format("Host: {0}:{1}", ServerDetails.Url.Host, ServerDetails.Url.Port));

            registerBuffer.Put(WebSocketConstants.secWebsocketVersionBytes);
            PutTerminatedString(registerBuffer, "6");

            // An Origin header is sent only for WebSocket server details, which supply its value.
            var webSocketDetails = ServerDetails as WebSocketServerDetailsImpl;
            if (webSocketDetails != null)
            {
                registerBuffer.Put(WebSocketConstants.secWebsocketOriginBytes);
                PutTerminatedString(registerBuffer, webSocketDetails.GetOrigin());
            }

            registerBuffer.Put(WebSocketConstants.secWebsocketKeyBytes);
            PutTerminatedString(registerBuffer, theRequestKey);

            registerBuffer.Put(HttpUtils.crlf);

            registerBuffer.Flip();

            return registerBuffer;
        }

        /// <summary>
        /// Rewrites an internal message as one WebSocket frame: the frame prefix, the payload
        /// length, one message-type byte, then the bytes after the static header. The length is the
        /// message's own length field minus the length field's size and one more byte. If that
        /// field held 50 and GetMessageLengthSize returned 4, the length would be 45.
        /// </summary>
        protected void FrameMessageBuffer(ByteBuffer messageBuffer, ByteBuffer outputBuffer)
        {
            int messageLength = messageBuffer.GetInt32() - MessageUtils.GetMessageLengthSize() - 1;

            outputBuffer.Put(WebSocketConstants.v10FramePrefix);

            // Lengths under 126 fit in the length byte. Lengths under 65536 use the two-byte
            // marker followed by a short, and larger ones use the eight-byte marker followed by a
            // long. A length of 300, for example, takes the two-byte form.
            if (messageLength < 126)
            {
                outputBuffer.Put((byte) messageLength);
            }
            else if (messageLength < 65536)
            {
                outputBuffer.Put(WebSocketConstants.payloadLengthSize2);
                outputBuffer.Put((short) messageLength);
            }
            else
            {
                outputBuffer.Put(WebSocketConstants.payloadLengthSize8);
                outputBuffer.Put((long) messageLength);
            }

            outputBuffer.Put((byte) MessageUtils.GetMessageType(messageBuffer));

            // Copying runs by index from the end of the static header up to the buffer's limit.
            for (int j = MessageUtils.GetStaticHeaderLength(); j < messageBuffer.Limit; j++)
            {
                try
                {
                    outputBuffer.Put(messageBuffer.Get(j));
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Completion test for the synchronous handshake read. It returns true once the first count
        /// bytes hold the header block, ended by CRLF CRLF, and the whole first frame after it. If
        /// CRLF CRLF starts at index 100, end is 104; with a length byte of 20, count must reach
        /// 104 + 2 + 20 = 126.
        /// </summary>
        private static bool IsHandshakeComplete(byte[] buffer, int count)
        {
            int end = -1;
            for (int i = 0; i + 3 < count; i++)
            {
                if (buffer[i] == '\r' && buffer[i + 1] == '\n' && buffer[i + 2] == '\r' && buffer[i + 3] == '\n')
                {
                    end = i + 4;
                    break;
                }
            }

            if (end < 0 || count < end + 2)
            {
                return false;
            }

            // buffer[end] is the frame prefix, so the length is in the next byte; extended lengths
            // are read big-endian from the bytes that follow it.
            long length = buffer[end + 1] & 0x7f;
            int headerLength = 2;

            if (length == WebSocketConstants.payloadLengthSize2)
            {
                headerLength = 4;
                if (count < end + headerLength)
                {
                    return false;
                }
                length = (buffer[end + 2] << 8) | buffer[end + 3];
            }
            else if (length == WebSocketConstants.payloadLengthSize8)
            {
                headerLength = 10;
                if (count < end + headerLength)
                {
                    return false;
                }
                length = 0;
                for (int i = 2; i < 10; i++)
                {
                    length = (length << 8) | buffer[end + i];
                }
            }

            return count >= end + headerLength + length;
        }

        private static byte[] GetBytes(string str)
        {
            return Encoding.UTF8.GetBytes(str);
        }

        private static void PutTerminatedString(ByteBufferBase buffer, string str)
        {
            buffer.Put(GetBytes(str));
            buffer.Put(HttpUtils.crlf);
        }

        private static void PutTerminatedBytes(ByteBufferBase buffer, byte[] bytes)
        {
            buffer.Put(bytes);
            buffer.Put(HttpUtils.crlf);
        }
    }
}
