/*
 * Connects an external client over TCP wrapped in SSL, where an SSL connection handler carries the
 * handshake while this class supplies the protocol pieces. Once the socket connects, HandleConnect
 * starts the handshake with the topic list and any additional registration data.
 * CreateSslRegistrationBuffer builds the registration bytes, and the server's reply is judged by
 * VerifyInitialResponse. A valid reply sets ClientId and passes any trailing bytes to the plain
 * Diffusion buffer unpacker; a reply with the rejected code is reported as refused credentials.
 * Incoming messages are parsed with the to-client parser and framed without HTTP chunking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.BufferUnpacker;
using EvteNex.DiffusionCore.Connection.Connectors.SSLHelpers;
using EvteNex.DiffusionCore.Connection.Interfaces;
using EvteNex.DiffusionCore.Connection.Sockets;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.ExtensionMethods;
using EvteNex.DiffusionCore.Logging;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Topic;
using Wintellect.PowerCollections;

namespace EvteNex.DiffusionCore.Connection.Connectors.ExternalClient
{
    /// <summary>
    /// The External client connector for TCP/SSL messages.
    /// </summary>
    internal class DiffusionExternalClientTcpSslConnector : DiffusionClientTCPSSLConnectionBase
    {
        /// <summary>
        /// Gets or sets a value indicating whether this instance connects via proxy.
        /// </summary>
        /// <value><c>true</c> if this instance connects via proxy; otherwise, <c>false</c>.</value>
        public bool ConnectsViaProxy { get; set; }

        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>The type.</value>
        public override ClientTransportType TransportType
        {
            get { return ClientTransportType.TCPSSL; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DiffusionExternalClientTcpSslConnector" /> class.
        /// </summary>
        /// <param name="connectionCapabilities">The connection capabilities.</param>
        /// <param name="defaultListeners">The default listeners.</param>
        /// <param name="pingListener">The ping listener.</param>
        /// <param name="details">The details.</param>
        public DiffusionExternalClientTcpSslConnector(ConnectionCapabilities connectionCapabilities,
                                                      List<IServerConnectionListener> defaultListeners,
                                                      IServerPingResponseListener pingListener,
                                                      ServerDetailsImpl details) : base(details)
        {
            // The base constructor receives only the server details, so capabilities, listeners
            // and the ping listener are stored here. The capabilities are later written into the
            // registration bytes as a single byte.
            theConnectionCapabilities = connectionCapabilities;
            ServerConnectionListeners = defaultListeners;
            PingListener = pingListener;
            ServerDetails = details;
            // ActionListeners starts as an empty PowerCollections bag, a collection that accepts
            // duplicate entries.
            ActionListeners = new Bag<TopicListenerImpl>();
        }

        /// <summary>
        /// Initialises the connection handler.
        /// </summary>
        /// <param name="serverDetails">The server details.</param>
        protected override void InitialiseConnectionHandler (ServerDetailsImpl serverDetails)
        {
            // Each connector gets its own SSL handler, bound to this instance and the given
            // details. The handshake started in HandleConnect runs through this handler.
            theConnectionHandler = new SSLConnectionHandler(this, serverDetails);
        }

        #region Socket Related Methods

        /// <summary>
        /// Creates a new socket.
        /// </summary>
        public override void CreateSocket()
        {
            if (ServerDetails != null)
            {
                // Only TcpSslServerDetailsImpl supplies the host and port used here; for any other
                // details type, no new socket handler is built.
                var tcpSslServerDetails = ServerDetails as TcpSslServerDetailsImpl;
                if (tcpSslServerDetails != null)
                    theSocketHandler = new ClientSocket(this)
                        {
                            ServerDetails = tcpSslServerDetails,
                            Host = tcpSslServerDetails.Host,
                            Port = tcpSslServerDetails.Port,
                            MaxBufferSize = tcpSslServerDetails.InputBufferSize,
                            TcpKeepAliveInterval = tcpSslServerDetails.TcpKeepAliveInterval
                        };
            }

            // The socket's failure, close and data events are routed to handlers inherited from
            // the base class. Without these subscriptions, the connector would not learn that the
            // socket failed, closed or received data.
            theSocketHandler.ConnectionFailed += TheSocketHandlerConnectionFailed;
            theSocketHandler.ConnectionClosed += TheSocketHandlerConnectionClosed;
            theSocketHandler.DataReceived += TheSocketHandlerOnDataReceived;
        }

        #endregion Socket Related Methods

        /// <summary>
        /// This method handles the outcome of the connection attempt.
        /// </summary>
        /// <param name="args">The <see cref="T:System.Net.Sockets.SocketAsyncEventArgs" /> instance containing the event data.</param>
        public override void HandleConnect(SocketAsyncEventArgs args)
        {
            // The connect result in args is not examined; the handshake starts at once. Its data
            // strings are the topic list as text followed by the additional registration data, in
            // that order; the registration buffer later skips any that are null or empty.
            theConnectionHandler.DoHandshake(new[] {Topics.ToString(), AdditionalRegistrationData});
        }

        #region Parsing And Buffering

        /// <summary>
        /// Creates the message parser.
        /// </summary>
        protected override void CreateMessageParser()
        {
            MessageParser = new MessageToClientParser();
        }

        /// <summary>
        /// Creates the buffers.
        /// </summary>
        protected override void CreateBuffers()
        {
            // Uses the plain unpacker rather than the chunked one, because this TCP stream over
            // SSL carries Diffusion frames with no HTTP chunk framing around them.
            BufferUnpacker = new DiffusionBufferUnpacker(this, theTopicAliasMap);
        }

        #endregion Parsing And Buffering

        /// <summary>
        /// Processes the initial response.
        /// </summary>
        /// <param name="response">The response.</param>
        public override void ProcessInitialResponse(ByteBuffer response)
        {
            LogService.Info();
            // The client id is read by the same static parsing that the plain TCP connector uses
            // for its reply.
            ClientId = DiffusionExternalClientTcpConnector.GetClientIdFromResponse(response);
        }

        #region ISSLConnector Implementation

        /// <summary>
        /// Creates the SSL registration buffer.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>ByteBuffer.</returns>
        /// <exception cref="DiffusionConnectionException">Unable to create registration buffer.</exception>
        public override ByteBuffer CreateSslRegistrationBuffer(string[] data)
        {
            LogService.Info();
            ByteBuffer buffer;

            // The bytes are laid out as protocol header, client type, capabilities byte, optional
            // credentials, data strings and the end-of-message marker.
            try
            {
                var protocolBuffer = new ByteBuffer();
                ConnectionProtocol.PutProtocolHeader(protocolBuffer);
                protocolBuffer.Put(ConnectionTypes.dotnetClient);
                protocolBuffer.Put(theConnectionCapabilities.AsByte());

                // Credentials are written only when the user name is non-empty. The inner check
                // therefore always holds, hasCredentials is always true, and the record delimiter
                // always follows. Example: user "bob" with no password gives bob, field delimiter,
                // record delimiter.
                if (Credentials != null && !string.IsNullOrEmpty(Credentials.UserName))
                {
                    var hasCredentials = false;
                    if (!string.IsNullOrEmpty(Credentials.UserName))
                    {
                        protocolBuffer.PutUTF(Credentials.UserName);
                        hasCredentials = true;
                    }

                    protocolBuffer.Put(MessageBase.FIELD_DELIMITER);
                    {
                        if (!string.IsNullOrEmpty(Credentials.Password))
                        {
                            protocolBuffer.PutUTF(Credentials.Password);
                            hasCredentials = true;
                        }
                    }

                    if (hasCredentials)
                    {
                        protocolBuffer.Put(MessageBase.RECORD_DELIMITER);
                    }
                }

                var needsDelimiter = false;

                if (data != null)
                {
                    // Null and empty items are skipped, and a field delimiter goes only between
                    // written items. Example: data {"", "a", "b"} gives a, field delimiter, b,
                    // with no delimiter before a.
                    foreach (var stringData in data.Where(dataItem => !string.IsNullOrEmpty(dataItem)))
                    {
                        if (!needsDelimiter)
                        {
                            needsDelimiter = true;
                        } else
                        {
                            protocolBuffer.Put(MessageBase.FIELD_DELIMITER);
                        }
                        protocolBuffer.Put(Encoding.UTF8.GetBytes(stringData));
                    }
                }

                // The end-of-message marker closes the registration, including when no credentials
                // or data were written.
                protocolBuffer.Put(DiffusionClientTcpConnectionBase.endOfMessage);
                buffer = protocolBuffer;
            }
            catch (Exception ex)
            {
                // Any failure while building the buffer is wrapped, with the original exception
                // kept as the inner exception.
                throw new DiffusionConnectionException("Unable to create registration buffer: ", ex);
            }

            return buffer;
        }

        /// <summary>
        /// Verifies the initial response.
        /// </summary>
        /// <param name="responseBuffer">The response buffer.</param>
        /// <returns><c>true</c> if the response is valid, <c>false</c> otherwise.</returns>
        public override bool VerifyInitialResponse(ByteBuffer responseBuffer)
        {
            LogService.Info();

            string errString = string.Empty;
            // The base class's ref overload performs the check and may fill errString. That text
            // then goes into the rejection event or the log message below.
            if (VerifyInitialResponse(responseBuffer, ref errString))
            {
                ProcessInitialResponse(responseBuffer);

                // Bytes that follow the handshake reply in the same buffer are unpacked as
                // messages right away, using the connection's message length size.
                if (responseBuffer.HasRemaining)
                {
                    BufferUnpacker.Unpack(responseBuffer.GetRemainder(), theMessageLengthSize);
                }
                return true;
            } 
            // When verification fails, byte 2 of the reply is read as the response code.
            byte responseCode = responseBuffer[2];

            if (responseCode == ConnectionResponse.ResponseConnectionRejected)
            {
                LogService.Fatal(@"Diffusion has rejected connection - invalid username or password.");
                ServerRejectedCredentials(Credentials);
                // A rejection is reported to listeners, but this branch does not close the
                // connection.
                ServerConnectionAttemptFailed(new ServerClosedEventArgs(ServerDetails, new DiffusionConnectorState(ServerConnectionState.Rejected, null, errString)));
            }
            else
            {
                LogService.Fatal("Diffusion has refused connection, error detail: '" + errString + "'");
                // Any other response code closes the connection asynchronously, without notifying
                // listeners.
                Close(false, true);
            }
            
            return false;
        }

        #endregion
    }
}
