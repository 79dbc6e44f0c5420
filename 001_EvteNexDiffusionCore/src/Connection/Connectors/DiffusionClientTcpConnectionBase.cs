#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Text;

using EvteNex.DiffusionCore.BufferUnpacker;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Connection.Interfaces;
using EvteNex.DiffusionCore.Connection.Sockets;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Logging;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Enums;
using EvteNex.DiffusionCore.Messaging.Fragmentation;
using EvteNex.DiffusionCore.Messaging.Ack;
using EvteNex.DiffusionCore.Messaging.Ping;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionCore.ExtensionMethods;
using EvteNex.DiffusionCore.PropertyHandlers;
using Wintellect.PowerCollections;

#endregion

namespace EvteNex.DiffusionCore.Connection.Connectors
{
	/// <summary>
	/// Provides the underlying communication infrastructure for the creation of
	/// client connection adapters.
	/// </summary>
	public abstract class DiffusionClientTcpConnectionBase :
    	IClientConnectionHandler,
    	IConnectionHandler,
    	IDiffusionBufferMessageHandler,
    	IMessageSource,
    	ISyncMessageHandler,
    	IDiffusionClientEvents,
    	IDiffusionClientEventMethods
	{
    	#region Constants

    	protected const byte FeatureEncoding = 15;

    	protected const byte FullEncoding = 7;

    	#endregion

    	#region Fields

    	/// <summary>
    	/// Buffer used to capture received bytes.
    	/// </summary>
    	protected ConcurrentQueue<byte[]> theByteQueue = new ConcurrentQueue<byte[]>();

    	/// <summary>
    	/// Capabilities for the connection.
    	/// </summary>
    	protected ConnectionCapabilities theConnectionCapabilities;

    	/// <summary>
    	/// Byte that indicates the termination of a message.
    	/// </summary>
    	public static byte endOfMessage;

    	/// <summary>
    	/// The maximum length of a packet.  Used when receiving and sending messages.
    	/// </summary>
    	protected int theMaxPacketSize = 65536;

    	/// <summary>
    	/// The length of the message length field.
    	/// </summary>
    	protected int theMessageLengthSize = 4;

    	/// <summary>
    	/// Fragmentor used when messages are split across packets.
    	/// </summary>
    	[Obsolete("This field will be removed in future versions. There is no replacement available.")]
    	protected readonly ClientFragmentedMessageHelper theFragmentedMessageHelper;

    	/// <summary>
    	/// Indicates whether the server has issued the disconnection message or not.
    	/// </summary>
    	protected bool shutdownNotified;

    	/// <summary>
    	/// Stores the mappings between topic aliases and a topic name.
    	/// </summary>
    	protected TopicAliasMap theTopicAliasMap = new TopicAliasMap();

    	/// <summary>
    	/// The host to connect to.
    	/// </summary>
    	protected string theHost;

    	/// <summary>
    	/// The initial response from the server to the initial connection.
    	/// </summary>
    	protected ByteBuffer theInitialResponse;

    	/// <summary>
    	/// The last time the client communicated with the server.
    	/// </summary>
    	protected DateTime theLastInteraction;

    	/// <summary>
    	/// Handles the listening for topics by the client.
    	/// </summary>
    	protected TopicListeners theTopicListeners = new TopicListeners();

    	/// <summary>
    	/// The port to connect to.
    	/// </summary>
    	protected string thePort;

    	/// <summary>
    	/// The socket used to connect to the Diffusion server.
    	/// </summary>
    	protected ClientSocket theSocketHandler;

    	/// <summary>
    	/// Buffer used to store data until it can be processed.
    	/// </summary>
    	protected ByteBuffer theUnpackingBuffer = new ByteBuffer(65536);

    	#endregion
    
    	#region Properties

    	/// <summary>
    	/// Accessor and mutator for the MessageParser.
    	/// </summary>
    	protected IMessageParser MessageParser { get; set; }

    	/// <summary>
    	/// Gets the last time the the client communicated with the back end.
    	/// </summary>
    	public DateTime LastInteraction {
			get { return theLastInteraction; }
		}

    	/// <summary>
    	/// The protocol version returned from the server.
    	/// </summary>
    	public int ServerProtocolVersion { get; set; }

    	/// <summary>
    	/// Accessor and mutator for the buffer unpacker.
    	/// </summary>
    	protected IDiffusionBufferUnpacker BufferUnpacker { get; set; }

    	/// <summary>
    	/// Accessor and mutator method for the maximum packet size.
    	/// </summary>
    	public int MaxPacketSize
    	{
        	get
        	{
            	return theMaxPacketSize;
        	}
        	set
        	{
            	// A value of 1 is rejected as well, even though the message says less than 1.
            	if (value > 1)
            	{
                	// if the socket handler is in existence and connected, then set the buffer size
                	if (theSocketHandler != null && theSocketHandler.IsConnected)
                	{
                    	theSocketHandler.MaxBufferSize = value;
                	}
                	// otherwise save the value
                	else
                	{
                    	theMaxPacketSize = value;
                	}

            	}
            	else
            	{
                	throw new DiffusionException("Maximum packet size cannot be less than 1.");
            	}

        	}
    	}
	
    	/// <summary>
    	/// Gets or sets the name of the host (as a domain name or IP address).
    	/// </summary>
    	/// <value>The name of the host.</value>
    	[Obsolete("This property has been deprecated.  Please use the ServerDetails class (and its derivatives) instead.", true)]
    	public string Host
    	{
			get { return theHost; }
			set { theHost = value; }
    	}

    	/// <summary>
    	/// Gets or sets the port number to which connections will be made.
    	/// </summary>
    	/// <value>The port.</value>
    	[Obsolete("This property has been deprecated.  Please use the ServerDetails class (and its derivatives) instead.", true)]
    	public string Port
    	{
			get { return thePort; }
			set { thePort = value; }
    	}

    	/// <summary>
    	/// Accessor and mutator for the TCP client used to communicate with the
    	/// Server.
    	/// </summary>
    	public TcpClient TcpClient { get; set; }

    	/// <summary>
    	/// Accessor and mutator for the TCP stream used to exchange information.
    	/// </summary>
    	public NetworkStream TcpStream {
			get { return theSocketHandler.TcpStream; }
		}

    	/// <summary>
    	/// Gets or sets the current state of the connection.
    	/// </summary>
    	/// <value>The state of the connection.</value>
    	public ServerConnectionState ConnectionState { get; set; }

    	/// <summary>
    	/// Accessor and mutator for the additional registration data.
    	/// </summary>
    	public string AdditionalRegistrationData { get; set; }

    	/// <summary>
    	/// Accessor and mutator for whether the connection is still active or not.
    	/// </summary>
    	public virtual bool IsConnected
    	{
        	get
        	{
                // ReSharper disable ConvertIfStatementToReturnStatement
				if (theSocketHandler != null) return theSocketHandler.IsConnected;
                // ReSharper restore ConvertIfStatementToReturnStatement

                return false;
    		}
    		// Setting IsConnected has no effect; the value always comes from the socket handler,
    		// and is false when there is none.
    		set { }
    	}

    	/// <summary>
    	/// Accessor and mutator for the ServerDetails property
    	/// </summary>
    	public IServerDetails ServerDetails { get; set; }

    	/// <summary>
    	/// Gets or sets the credentials.
    	/// </summary>
    	/// <value>The credentials.</value>
    	public Credentials Credentials { get; set; }

    	/// <summary>
    	/// Accessor and mutator for the action handler.
    	/// </summary>
    	public Bag<TopicListenerImpl> ActionListeners { get; set; }

    	/// <summary>
    	/// Accessor and mutator for the server connection listeners.
    	/// </summary>
    	public List<IServerConnectionListener> ServerConnectionListeners { get; set; }

    	/// <summary>
    	/// Accessor and mutator for the ping response listener.
    	/// </summary>
    	public IServerPingResponseListener PingListener { get; set; }

    	/// <summary>
    	/// Accessor and mutator for the acknowledgement listener.
    	/// </summary>
    	public IServerAckListener AckListener { get; set; }

    	/// <summary>
    	/// Accessor and mutator for the acknowledgement timeout.
    	/// </summary>
    	public long AckTimeout { get; set; }

    	/// <summary>
    	/// Determines whether the connector has default topic listener (which is
    	/// used when no specific topic listener matches.
    	/// </summary>
    	public bool HasDefaultListener {
			// Any server connection listener counts as a default listener; this throws if
			// ServerConnectionListeners was never assigned.
			get { return ServerConnectionListeners.Count > 0; }
		}

    	/// <summary>
    	/// For adding transports. Not supported yet.
    	/// </summary>
    	public bool CascadeTransports { get; set; }

    	#endregion

    	#region Events

    	/// <summary>
    	/// Raised when a topic message has been received.
    	/// </summary>
    	public event EventHandler<MessageEventArgs<TopicMessageImpl>> TopicMessageReceived;

    	/// <summary>
    	/// Raised when the status of a topic has changed.
    	/// </summary>
    	public event EventHandler<MessageEventArgs<TopicStatusMessage>> TopicStatusChanged;

    	/// <summary>
    	/// Raised when a ping from the server has been received.
    	/// </summary>
    	public event EventHandler<MessageEventArgs<ClientPingMessageImpl>> ServerPingReceived;

    	/// <summary>
    	/// Raised when a ping response has been received.
    	/// </summary>
    	public event EventHandler<MessageEventArgs<ServerPingMessageImpl>> PingResponseReceived;

    	/// <summary>
    	/// Raised when a credentials rejected message has been received.
    	/// </summary>
    	public event EventHandler<MessageEventArgs<CredentialsRejectedMessage>> CredentialsRejectedReceived;

    	/// <summary>
    	/// Raised when an attempt to connect to the server has failed.
    	/// </summary>
    	public event EventHandler<ServerClosedEventArgs> DiffusionServerConnectionAttemptFailed;

    	/// <summary>
    	/// Raised when the connection to the server has been established.
    	/// </summary>
    	public event EventHandler<MessageEventArgs<TopicMessageImpl>> DiffusionServerConnected;

    	/// <summary>
    	/// Raised when the server has disconnected the client.
    	/// </summary>
    	public event EventHandler<ServerClosedEventArgs> DiffusionServerDisconnected;

    	/// <summary>
    	/// Raised when the server has rejected the client's credentials.
    	/// </summary>
    	public event EventHandler<ServerRejectedCredentialsEventArgs> DiffusionServerCredentialsRejected;

    	/// <summary>
    	/// Raised when a message has been acknowledged.
    	/// </summary>
    	public event EventHandler<MessageEventArgs<TopicMessageImpl>> MessageAcknowledged;

    	/// <summary>
    	/// Raised when a message has not been acknowledged.
    	/// </summary>
    	public event EventHandler<MessageEventArgs<TopicMessageImpl>> MessageNotAcknowledged;

    	#endregion

    	#region Constructors

    	/// <summary>
    	/// Initializes a new instance of the <see cref="DiffusionClientTcpConnection "/> class.
    	/// </summary>
    	protected DiffusionClientTcpConnectionBase() 		
		{
			theFragmentedMessageHelper = new ClientFragmentedMessageHelper();			
		}

    	/// <summary>
    	/// Initializes a new instance of the <see cref="DiffusionClientTcpConnection "/> class.
    	/// </summary>
    	/// <param name="serverIp">The server ip.</param>
    	/// <param name="serverPort">The server port.</param>
    	protected DiffusionClientTcpConnectionBase(string serverIp, string serverPort)
            : this()
    	{
    	    theHost = serverIp;
    	    thePort = serverPort;
    	}

    	/// <summary>
    	/// Initializes a new instance of the <see cref="DiffusionClientTcpConnection "/> class.
    	/// </summary>
    	/// <param name="connectionCapabilities">The connection capabilities.</param>
    	/// <param name="defaultListeners">The default listener.</param>
    	/// <param name="pingListener">The ping listener.</param>
    	/// <param name="ackListener">The ack listener.</param>
    	/// <param name="serverDetails">The server details.</param>
    	protected DiffusionClientTcpConnectionBase( ConnectionCapabilities connectionCapabilities,
	                            			List<IServerConnectionListener> defaultListeners,
	                            			IServerPingResponseListener pingListener,
	                            			IServerAckListener ackListener, 
	                            			IServerDetails serverDetails) : this()
    	{
    	    // Default acknowledgement timeout of 1000 is used until a caller sets AckTimeout.
    	    AckTimeout = 1000;
    	    theConnectionCapabilities = connectionCapabilities;
    	    ServerConnectionListeners = defaultListeners;
    	    PingListener = pingListener;
    	    AckListener = ackListener;
    	    ServerDetails = serverDetails;

    	    ActionListeners = new Bag<TopicListenerImpl>();
    	}

    	#endregion

    	#region Methods

    	/// <summary>
    	/// Determines whether the connector has topic listeners.
    	/// </summary>
    	/// <returns></returns>
    	public bool HasTopicListeners()
    	{
        	return theTopicListeners.HasTopicListeners;
    	}

    	/// <summary>
    	/// Creates the diffusion connection.
    	/// </summary>
    	/// <param name = "data">The data.</param>
    	/// <param name = "async">if set to <c>true</c> [async].</param>
    	public virtual void CreateDiffusionConnection(string data, bool @async  = true)
    	{
        	CreateMessageParser();

        	// A null or empty data string starts a new session, so aliases from an earlier session
        	// are cleared; when data is passed, the existing aliases are kept.
        	if (string.IsNullOrEmpty(data))
        	{
            	theTopicAliasMap.Clear();
        	}

	        AdditionalRegistrationData = data;
            
	        // Make sure the client is reading for messages to come back
	        // from the server.
	        DoInitialise();

        	TcpClient = theSocketHandler.TcpClient;

        	// Ask the socket to start listening
     		try
    		{
	            theSocketHandler.Start(@async);
    		}
            catch (Exception ex)
    		{
	            ServerConnectionAttemptFailed(new ServerClosedEventArgs(ServerDetails, new DiffusionConnectorState(ServerConnectionState.Failed, null, ex.Message)));
    		}
    	}

    	/// <summary>
    	/// Once a client has connected, sends the initial handshake data in the format
    	/// that is required by the protocol and returns the initial response form the 
    	/// server.
    	/// </summary>
    	/// <param name="socket">The socket.</param>
    	/// <returns></returns>
    	public virtual string DoHandshakeAndGetInitialResponse(ClientSocket socket)
    	{
        	return string.Empty;
    	}

	    /// <summary>
	    /// Once a client has connected, sends the initial handshake data in the format
	    /// that is required by the protocol and returns the initial response form the 
	    /// server.
	    /// </summary>
	    /// <param name="client">The client.</param>
	    /// <returns></returns>
	    public virtual ByteBuffer GetInitialResponse(ClientSocket client)
	    {
			return null;
	    }

	    /// <summary>
	    /// Verifies that the initial response is valid.
	    /// </summary>
	    /// <param name="response">The response.</param>
	    /// <param name="errorString">String number for error details.</param>
	    /// <returns>bool indicating verification state.</returns>
	    public virtual bool VerifyInitialResponse(ByteBuffer response, ref string errorString)
	    {
            // A null response gives false without touching errorString, so callers must not rely
            // on errorString being set.
            if (response == null)
            {
                return false;
            }
    	    try
    		{
                if (response.Limit == 0)
    	        {
    	            errorString = "Empty connection response.";
					return false;
    	        }

                // Three bytes are the minimum needed to read protocol byte, version and response
                // code below.
                if (response.Limit < 3)
    	        {
    	            errorString = "Short connection response.";
					return false;
    	        }

    	        byte b = response.Get();
    	        // The first byte must equal the connect protocol byte; anything else means the
    	        // peer is not speaking this protocol, and the byte is echoed in the error for
    	        // diagnosis.
    	        if (b != ConnectionProtocol.connectProtocolByte)
    	        {
    	            errorString = string.Format("Invalid returned protocol, byte returned: {0}", b);
					return false;
    	        }

    	        b = response.Get();
    	        // Only a version byte of zero is rejected; any version from 1 upward is accepted
    	        // and recorded.
    	        if (b < 1)
    	        {
    	            errorString = "Protocol version mismatch - local: " +
    	                          ConnectionProtocol.protocolVersion + ", remote: " + b;
					return false;
    	        }

    	        ServerProtocolVersion = Convert.ToInt32(b);

    	        b = response.Get();
    	        // The code is stored before it is checked, so ConnectionResponse holds it even
    	        // when the connection is refused.
    	        ConnectionResponse.ResponseCode = b;
    	        switch (b)
    	        {
        	        case ConnectionResponse.ResponseOk:
        	        case ConnectionResponse.ResponseClientReconnected:
                       // Codes 100 and 105 carry a fourth byte, so a three-byte reply that passed
                       // the earlier length check is still too short for these two codes.
                       if (response.Limit < 4)
                       {
                            errorString = "Short connection response '" + response.ToHexString() + "'";
                            return false;
                        }

                        // The fourth byte of an accepted reply gives the width of the length
                        // prefix used for every later message; it is stored here and published to
                        // APIProperties so that unpacking of the rest of the stream uses the same
                        // width.
                        theMessageLengthSize = response.Get();
                        APIProperties.SetMessageLengthSize(theMessageLengthSize);

        	            return true;
    	            default:
    	                errorString = ConnectionResponse.GetResponseMessage(b, null);
        	            return false;
    	        }
    	    }
    	    catch (Exception)
    	    {
    	        errorString = "Initial response verification failure.";
    	    }

    	    return false;
	    }

	    public virtual void ProcessInitialResponse(ByteBuffer response)
	    {
	    }

	    /// <summary>
	    /// Verifies an initial response held as a string, one character for each byte.
	    /// </summary>
	    public virtual bool VerifyInitialResponse(string response)
	    {
	        var errorString = string.Empty;
	        return response != null && VerifyInitialResponse(ToBuffer(response), ref errorString);
	    }

	    public virtual void ProcessInitialResponse(string response)
	    {
	        ProcessInitialResponse(ToBuffer(response));
	    }

	    private static ByteBuffer ToBuffer(string response)
	    {
	        return new ByteBuffer(response.Select(c => (byte)c).ToArray());
	    }

	    /// <summary>
	    /// Receives into the buffer until isComplete finds the reply whole, the buffer is full or
	    /// the peer closes, and returns the number of bytes received.
	    /// </summary>
	    protected static int ReceiveReply(Socket socket, byte[] buffer, Func<byte[], int, bool> isComplete)
	    {
	        int received = 0;
	        int count;
	        do
	        {
	            count = socket.Receive(buffer, received, buffer.Length - received, SocketFlags.None);
	            received += count;
	        }
	        while (count > 0 && received < buffer.Length && !isComplete(buffer, received));
	        return received;
	    }

	    /// <summary>
	    /// Code 100 is followed by the length width and a client id ended by a zero byte; any other
	    /// reply is whole once its response code has arrived.
	    /// </summary>
	    private static bool IsInitialResponseComplete(byte[] response, int count)
	    {
	        return count >= 3 && (response[2] != ConnectionResponse.ResponseOk || count > 4 && Array.IndexOf(response, (byte)0, 4, count - 4) >= 0);
	    }

	    /// <summary>
	    /// Reports that the connection was closed.
	    /// </summary>
	    public virtual void ConnectionClosed()
	    {
	        ServerDisconnected(new ServerClosedEventArgs(ServerDetails, new DiffusionConnectorState(ServerConnectionState.Closed)));
	    }

	    /// <summary>
	    /// Reports that the connection was lost.
	    /// </summary>
	    public virtual void ConnectionLost()
	    {
	        ServerDisconnected(new ServerClosedEventArgs(ServerDetails, new DiffusionConnectorState(ServerConnectionState.Lost)));
	    }

	    /// <summary>
	    /// Processes a buffer that has been sent by the remote host.
	    /// </summary>
	    /// <param name="message">The data to process.</param>
	    public virtual void HandleBufferMessage(byte[] message)
	    {
			theLastInteraction = DateTime.Now;
	    }

    	/// <summary>
    	/// Writes the registration header.
    	/// </summary>
    	/// <param name="type">The type.</param>
    	/// <param name="clientSocket">The client socket.</param>
    	/// <param name="data">The data.</param>
    	/// <returns></returns>
    	public virtual ByteBuffer WriteRegistrationHeader(byte type, ClientSocket clientSocket, params string[] data)
    	{
        	LogService.Info("About to write registration header.");
        	// No header is sent on a missing or closed socket; null is returned so the caller's
        	// verification fails.
        	if (clientSocket == null || !clientSocket.IsConnected)
        	{
            	return null;
        	}
        	byte[] results;
        	try
        	{
	            var buffer = new ByteBuffer();

	            ConnectionProtocol.PutProtocolHeader(buffer);

				// put the type 
				buffer.Put(type);

	            // put the capabilities
	            buffer.Put(theConnectionCapabilities.AsByte());

            	// Add the client id if there is one
            	if (Credentials != null && !string.IsNullOrEmpty(Credentials.UserName))
            	{
                	var credentialAdded = false;
                	// Add username
                	if (!string.IsNullOrEmpty(Credentials.UserName))
                	{
                    	buffer.PutUTF(Credentials.UserName);
                    	credentialAdded = true;
                	}

                	// The field delimiter is written whenever a user name is present, even if no
                	// password follows, so the server always sees the name field closed.
                	buffer.Put(MessageBase.FIELD_DELIMITER);

                	// Add password
                	if (!string.IsNullOrEmpty(Credentials.Password))
                	{
                    	buffer.PutUTF(Credentials.Password);
                    	credentialAdded = true;
                	}

                	if (credentialAdded)
                	{
                    	buffer.Put(MessageBase.RECORD_DELIMITER);
                	}
            	}

				bool dataAdded = false;
				// Add data
				if (data != null)
				{
					foreach (string d in data)
					{
						LogService.Info("Data item: " + d);
						// Data items are separated by the field delimiter, with none before the
						// first; for items "a" and "b" the bytes are a, delimiter, b.
						if (dataAdded)
						{
							buffer.Put(MessageBase.FIELD_DELIMITER);
						}
						else
						{
							dataAdded = true;
						}
						buffer.Put(Encoding.UTF8.GetBytes(d));
					}
				}
				
				// Insert end of message character
				buffer.Put(endOfMessage);


	            LogService.Info("About to send registration bytes");
	            // Flip sets the limit to the bytes written so that Bytes holds only the header for
	            // the raw send.
	            buffer.Flip();
				try
				{
					int dataSent = clientSocket.RawSocket.Send(buffer.Bytes);
					LogService.Info(string.Format("Registration bytes sent, ({0} bytes)", dataSent));
				}
				catch (Exception e)
				{
					LogService.Error("Sending registration bytes: " + e);
					throw new Exception("Error when sending registration bytes");
				}

				int bytesRead;
				try
				{
					// Receives go on until the registration reply is whole, so a reply split
					// across TCP segments reaches verification complete.
					results = new byte[65536];
					var socketNormalTimeout = clientSocket.RawSocket.ReceiveTimeout;
					// The connection timeout applies only to this blocking receive; the normal
					// timeout is put back and the receive loop started only when some bytes
					// arrived.
					clientSocket.RawSocket.ReceiveTimeout = ServerDetails.ConnectionTimeout;
					LogService.Info("About to receive registration response bytes");
					bytesRead = ReceiveReply(clientSocket.RawSocket, results, IsInitialResponseComplete);
					LogService.Info(string.Format("Registration response bytes received, ({0} bytes)", bytesRead));
					if (bytesRead > 0)
					{
						clientSocket.RawSocket.ReceiveTimeout = socketNormalTimeout;
						clientSocket.StartReceiveLoop();
					}
				}
				catch (SocketException ex)		// Socket has timed out....
				{
					LogService.Fatal("Exception when receiving registration header: " + ex);
					throw new Exception("Error when receiving registration header");
				}


				// Zero bytes read means the server closed without replying; null is returned and
				// VerifyInitialResponse then rejects it.
				return bytesRead > 0 ? new ByteBuffer(results, bytesRead) : null;
			}
        	catch (Exception ex)
        	{
            	LogService.Fatal("Exception when processing registration header: " + ex);
            	throw new DiffusionConnectionException("Error when attempting to process registration header", ex);
			}
    	}

	    /// <summary>
	    /// Handles the buffer message.
	    /// </summary>
	    /// <param name="buffer">The buffer.</param>
	    /// <param name="topicAliasMap">The topic alias map.</param>
	    /// <returns>Unpacked message.</returns>
	    public virtual MessageImpl HandleBufferMessage(ByteBuffer buffer, TopicAliasMap topicAliasMap)
		{
			theLastInteraction = DateTime.Now;
			return MessageParser.Unpack(buffer, topicAliasMap);

		}

	    /// <summary>
	    /// Writes the specified buffer to the outbound channel.
	    /// </summary>
	    /// <param name="buffer">Data to send.</param>
	    public virtual void WriteBufferToChannel(ByteBuffer buffer)
	    {
			theLastInteraction = DateTime.Now;

	        try
            {
				if (theSocketHandler != null && theSocketHandler.IsConnected)
                {
	                theSocketHandler.SendBuffer(buffer);

                }
            }
            catch (Exception)
            {
                // Exceptions from sending are passed to the caller, while WriteBytesToChannel logs
                // them and carries on.
                throw;
            }

		}

	    public virtual void WriteBytesToChannel(byte[] bytes)
	    {
			theLastInteraction = DateTime.Now;

		    try
			{
				if (theSocketHandler != null && theSocketHandler.IsConnected)
				{
					theSocketHandler.SendBytes(bytes);
				}
			}
			catch (Exception ex)
			{
				LogService.Error(ex.Message);
			}

	    }

		/// <summary>
	    /// Shutdown the connection between the remote client and the server if
	    /// requested or the server is down.
	    /// </summary>
	    /// <param name="notify">
	    /// Indicates if the disconnection should be confirmed by the server.</param>
	    /// <param name="async">If this class will use sync socket ops or Async. Sync is offered for .NET CF compatibility.</param>
	    /// <param name="serverState">State of the server.</param>
		public virtual void Close(bool notify, bool async, ServerConnectionState serverState = ServerConnectionState.Closed)
		{
			LogService.Info(string.Concat("IsConnected == ", IsConnected));
			LogService.Info(string.Concat("Server state == ", serverState));

			// Closing an unconnected instance is a no-op; no close message is sent and no
			// disconnect is attempted.
			if (!IsConnected) return;

			 // Must do this before sending the close message to prevent race condition when the client reconnects.
			theTopicListeners.ClearCache();
			// Turning off notifications before the close message and the disconnect keeps the
			// socket from raising a closed or failed event for a shutdown the client asked for.
			theSocketHandler.AllowSocketNotifications = false;

			WriteMessage(new CloseRequestMessage(), async);

			Disconnect(notify, serverState);
		}

	    /// <summary>
	    /// Handles data received from the server.
	    /// </summary>
	    public void ProcessMessage(byte[] data)
	    {
	        try
            {
	            // Received bytes are appended to what is left of earlier reads, so a message split
	            // across reads is completed before unpacking; the buffer is then flipped for
	            // reading.
	            theUnpackingBuffer.Put(data, 0, data.Length, true);
	            theUnpackingBuffer.Flip();
	            DoBufferUnpack(theUnpackingBuffer);
	        }
	        catch (Exception e)
	        {
	            LogService.Critical(e.Message);
            }
	    }

	    /// <summary>
	    /// Handles data received from the server.
	    /// </summary>
	    /// <param name="buffer">The buffer.</param>
	    public void ProcessMessage(ByteBuffer buffer)
	    {
	        try
            {
	            theUnpackingBuffer.Put(buffer);
	            // A ByteBuffer of one byte or less is stored but not unpacked until more data
	            // arrives.
	            if (buffer.Length > 1)
	            {
	                theUnpackingBuffer.Flip();
	                DoBufferUnpack(theUnpackingBuffer);
	            }
	        }
	        catch (Exception e)
	        {
	            LogService.Warning(e.Message);
	        }
	    }

	    /// <summary>
	    /// Handles the connection to the server being established.  This is a callback from
	    /// the socket level.
	    /// </summary>
	    /// <param name="args">The <see cref="System.Net.Sockets.SocketAsyncEventArgs"/> instance containing the event data.</param>
	    public virtual void HandleConnect(SocketAsyncEventArgs args)
	    {
	        if (args.SocketError == SocketError.Success)
            {
                try
                {
                    LogService.Info("About to get initial response.");
                    theInitialResponse = GetInitialResponse(theSocketHandler);

                    var errorString = string.Empty;
                    if (VerifyInitialResponse(theInitialResponse, ref errorString))
                    {
                        ProcessInitialResponse(theInitialResponse);
		                // Bytes left after the handshake fields were read are already the first
		                // server messages, so they go straight to the unpacker rather than being
		                // dropped.
		                if (theInitialResponse.HasRemaining)
                        {
		                    BufferUnpacker.Unpack(theInitialResponse.GetRemainder(), theMessageLengthSize);
		                }
                    }
                    else
                    {
                        LogService.Fatal("Failed to connect, error detail: " + errorString);

                        // Inside this branch SocketError is already known to be Success, so this
                        // timeout test never succeeds as the code stands.
                        if (args.SocketError == SocketError.TimedOut)
                        {
                            Close(false, true);
                            return;
                        }

                        if (theInitialResponse != null)
                        {
	                        // Index 2 is the response code byte, the same one
	                        // VerifyInitialResponse read as its third value.
	                        var code = theInitialResponse[2];
	                        switch (code)
                            {
                                // Code 105 is among the codes VerifyInitialResponse accepts, so
                                // this case is reached only when verification failed for another
                                // reason, such as a short reply; it is still treated as a
                                // successful reconnection.
                                case ConnectionResponse.ResponseClientReconnected:
                                    ConnectionState = ServerConnectionState.ClientHasReconnected;
                                    ServerConnected();
			                        return;
		                        // Code 111 is handled as a credentials rejection: socket
		                        // notifications are turned off first so the socket layer raises no
		                        // second closed event while both the rejection and the failure are
		                        // reported here.
		                        case ConnectionResponse.ResponseConnectionRejected:
                                    theSocketHandler.AllowSocketNotifications = false;
                                    ConnectionState = ServerConnectionState.Rejected;
			                        ServerRejectedCredentials(Credentials);
			                        ServerConnectionAttemptFailed(new ServerClosedEventArgs(ServerDetails, new DiffusionConnectorState(ServerConnectionState.Rejected, null, errorString)));
			                        return;
                                default:
                                    ConnectionState = ServerConnectionState.Failed;
                                    theSocketHandler.AllowSocketNotifications = false;
                                    Disconnect(true, ConnectionState);
		                            break;
                            }
                        }
                        else
                        {
                            ConnectionState = ServerConnectionState.Failed;
                            Close(true, true, ConnectionState);
                        }
                    }
                }
                catch (Exception exception)
                {
                    Disconnect(false, ServerConnectionState.Closed);
	                ServerConnectionAttemptFailed(new ServerClosedEventArgs(ServerDetails,
                                                                            new DiffusionConnectorState(ServerConnectionState.Failed,
					                                                            errorDetails: "The connection to the Diffusion server has failed.  Reason: " + exception.GetBaseException().Message + ".")));
                }
            }
            else
            {
                Disconnect(false, ServerConnectionState.Closed);
                ServerConnectionAttemptFailed(new ServerClosedEventArgs(ServerDetails,
                                                                    new DiffusionConnectorState(ServerConnectionState.Failed,
                                                                                                args.SocketError)));
            }
	    }

	    /// <summary>
	    /// Notifies listeners when the server connection has been established.
	    /// </summary>
	    public virtual void ServerConnected()
	    {
	    }

	    /// <summary>
	    /// Notifies listeners when the server connection has failed.
	    /// </summary>
	    /// <param name="args">The <see cref="ServerClosedEventArgs"/> instance containing the event data.</param>
	    public virtual void ServerConnectionAttemptFailed(ServerClosedEventArgs args)
	    {
	    }

	    /// <summary>
	    /// Notifies listeners when the server has disconnected the client.
	    /// </summary>
	    /// <param name="args">The <see cref="ServerClosedEventArgs"/> instance containing the event data.</param>
	    public virtual void ServerDisconnected(ServerClosedEventArgs args)
	    {
	    }

	    /// <summary>
	    /// Notifies the listeners when the server rejects the client's credentials.
	    /// </summary>
	    /// <param name="credentials">The credentials.</param>
	    public virtual void ServerRejectedCredentials(Credentials credentials)
	    {
	    }

	    /// <summary>
	    /// Notifies only action listeners about an incoming message.
	    /// </summary>
	    /// <param name="message">The message to notify action listeners about.</param>
	    public void NotifyActionListeners(TopicMessageImpl message)
	    {
		    // A copy is taken before calling listeners so that a listener can add to
		    // ActionListeners while this loop runs.
		    if (ActionListeners == null || ActionListeners.Count <= 0) return;

		    var actionListenersAsList = ActionListeners.ToList();
		    // A listener hears the topics its pattern matches, within its topic set when it has one.
		    foreach (var tli in actionListenersAsList.Where(tli => (tli.Pattern == null || tli.Pattern.IsMatch(message.TopicName))
		        && (tli.Topics == null || tli.Topics.IsEmpty || IsTopicSelected(message.TopicName, tli.Topics.Select(TopicSelector.Parse)))))
		    {
			    tli.Function(message);
		    }
	    }

    	/// <summary>
    	/// Invoked by the individual connections when a topic listener is required to
    	/// be added.
    	/// </summary>
    	/// <param name="listener">The listener.</param>
    	public void AddTopicListener(TopicListenerImpl listener)
    	{
        	ActionListeners.Add(listener);
    	}

    	/// <summary>
    	/// Adds a topic listener to the connection.
    	/// </summary>
    	/// <param name="topicListener">The topic listener.</param>
    	/// <param name="topics">The topics for which the specified listener should/></param>
    	public void AddTopicListener(ITopicListener topicListener, params string[] topics)
    	{
	        if (topicListener == null)
	        {
	            throw new DiffusionAPIException("Null topic listener.");
	        }

	        if (topics == null || topics.Length == 0)
	        {
	            throw new DiffusionAPIException("No topics/patterns supplied for the topic listener.");
	        }

	        // Null or empty topic input throws before anything reaches the listener store.
	        theTopicListeners.AddTopicListener(topicListener, false, topics);

    	}

	    public void AddTopicListener(ITopicListener topicListener, TopicSet topics)
	    {
	        if (topicListener == null)
	        {
	            throw new DiffusionAPIException("Null topic listener.");
	        }

	        if (topics == null || topics.IsEmpty )
	        {
	            throw new DiffusionAPIException("No topics/patterns supplied for the topic listener.");
	        }

	        theTopicListeners.AddTopicListener(topicListener, topics, false);
	    }

	    /// <summary>
    	/// Removes a topic listener from the connection.
    	/// </summary>
    	/// <param name="topicListener">The topic listener to remove.</param>
    	public bool RemoveTopicListener(ITopicListener topicListener)
    	{
        	return theTopicListeners.RemoveTopicListener(topicListener);
    	}

    	/// <summary>
    	/// Creates the socket.
    	/// </summary>
    	public virtual void CreateSocket()
    	{
            if (ServerDetails != null)
            {
                var tcpserverInfo = ServerDetails as TcpServerDetailsImpl;
                if (tcpserverInfo != null)
                {
                    // Buffer size and keep-alive come from the server details; MaxPacketSize set
                    // earlier does not reach this new socket.
                    theSocketHandler = new ClientSocket(this)
                                           {
	                                           ServerDetails = tcpserverInfo,
                                               Host = tcpserverInfo.Host,
                                               Port = tcpserverInfo.Port,
                                               MaxBufferSize = tcpserverInfo.InputBufferSize,
                                               TcpKeepAliveInterval = tcpserverInfo.TcpKeepAliveInterval
                                           };
                }
            }
            // If ServerDetails is null or not TCP server details, no socket is built here and
            // these subscriptions use whatever handler was already assigned, or throw when there
            // is none.
            theSocketHandler.ConnectionFailed += TheSocketHandlerConnectionFailed;
            theSocketHandler.ConnectionClosed += TheSocketHandlerConnectionClosed;
            theSocketHandler.DataReceived += TheSocketHandlerOnDataReceived;
		}

	    #endregion

	    #region Event Handler Methods

	    /// <summary>
	    /// Handles the DataReceived event of the TheSocketHandler control.
	    /// </summary>
	    /// <param name="sender">The source of the event.</param>
	    /// <param name="messageEventArgs">The <see cref="EvteNex.DiffusionCore.Connection.Sockets.MessageEventArgs"/> instance containing the event data.</param>
	    protected void TheSocketHandlerOnDataReceived(object sender, MessageEventArgs messageEventArgs)
		{
	        var bytes = messageEventArgs.MessageData;
	        try
	        {
	            // This path appends and unpacks exactly as ProcessMessage does, but on failure it
	            // also clears fragment state and drops the connection, since the stream position
	            // can no longer be trusted.
	            theUnpackingBuffer.Put(bytes, 0, bytes.Length, true);
	            theUnpackingBuffer.Flip();
	            DoBufferUnpack(theUnpackingBuffer);
	        }
	        catch (Exception e)
	        {
	            LogService.Fatal(e.Message);
	            theFragmentedMessageHelper.Clear();
	            Disconnect(true, ServerConnectionState.ExplicitlyClosed);
	        }

		}

	    protected void TheSocketHandlerConnectionClosed(object sender, ServerClosedEventArgs e)
	    {
	        // Partly reassembled fragments are thrown away on close or failure so they cannot join
	        // with data from a later connection.
	        theFragmentedMessageHelper.Clear();
	        ServerDisconnected(e);
	    }

	    protected void TheSocketHandlerConnectionFailed(object sender, ServerClosedEventArgs e)
	    {
	        theFragmentedMessageHelper.Clear();
	        ServerConnectionAttemptFailed(e);
	    }

	    protected bool MessageAcknowledgedEventSubscribed()
	    {
	        // ReSharper disable ConvertIfStatementToReturnStatement
	        if (MessageAcknowledged != null)
	        {
	            return true;

	        }
	        // ReSharper restore ConvertIfStatementToReturnStatement

	        return false;
	    }

	    protected bool MessageNotAcknowledgedEventSubscribed()
	    {
	        // ReSharper disable ConvertIfStatementToReturnStatement
	        if (MessageNotAcknowledged != null)
	        {
	            return true;
	        }
	        // ReSharper restore ConvertIfStatementToReturnStatement

	        return false;
	    }

	    protected void CreateAckEventHandler(IDiffusionClientConnector connector, ITopicMessage message, long timeout)
	    {
	        ServerAckManager.CreateAck(connector, message, MessageAcknowledged, MessageNotAcknowledged, timeout);
	    }

		public virtual void Reconnect(string clientId)
		{
			// The flag is reset so that a disconnection notice from the earlier session does not
			// apply to the new one.
			shutdownNotified = false;
			Connect(clientId);
		}

		public virtual void Connect(string clientId)
		{
			Connect(clientId, true);
		}


		public virtual void Connect(string data = null, bool async = true)
		{
			LogService.Info("");

			CreateDiffusionConnection(data, async);
		}

		#endregion
		#region Abstract Methods

		/// <summary>
        /// Creates the message parser.
        /// </summary>
		protected abstract void CreateMessageParser();

		/// <summary>
		/// Creates the buffers.
		/// </summary>
		protected abstract void CreateBuffers();
		#endregion
		#region Normal Methods

		/// <summary>
        /// Handles the buffer unpacking.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
		public virtual void DoBufferUnpack(ByteBuffer buffer)
		{
			try
			{
				// The unpacker is given the length-prefix width from the handshake; it must match
				// what the server announced or message boundaries will be misread.
				BufferUnpacker.Unpack(buffer, theMessageLengthSize);
			}
			catch (Exception ex)
			{
				LogService.Error("Problem unpacking message: " + ex.Message);
				throw;
			}
		}

	    /// <summary>
	    /// Sends the specified message to the server and writes the resolved values if provided, with a 
	    /// default ack handler.
	    /// </summary>
	    /// <param name="message">The message.</param>
	    public virtual void Send(ITopicMessage message)
	    {
	        if (message != null)
	        {
	            WriteMessage(message as MessageBase);
	        }
	    }

		public virtual void WriteMessage(MessageBase message, bool async = true)
		{
			// Messages written while disconnected are discarded silently.
			if (IsConnected)
			{
				// Package and send this along to the server now
				// Check if fragmentation is required.
				var topicMessage = message as TopicMessageImpl;
				// Both checks are needed: a message split on an earlier attempt is resent from its
				// existing fragments instead of being split again.
				if (topicMessage != null && (topicMessage.RequiresFragmentation || topicMessage.HasBeenFragmented))
				{
					try
					{
						var fragmentCount = topicMessage.HasBeenFragmented ? topicMessage.Fragments.Count : topicMessage.Fragment();

						// When fragmentation yields no fragments the message is dropped and
						// nothing is sent.
						if (fragmentCount <= 0)
						{
							return;
						}

						foreach (var fragment in topicMessage.Fragments)
						{
							// Every fragment goes through PreProcessBuffer just as an unsplit
							// message does, so any framing a subclass adds applies to each
							// fragment.
							var buffer = PreProcessBuffer(((TopicMessageImpl)fragment).GetBufferForWriting(theConnectionCapabilities, true));
                            WriteBufferToChannel(buffer);
						}
						return;
					}
					catch (Exception ex)
					{
						LogService.Error("Problem writing message: " + ex);
					}
				}
			    WriteBufferToChannel(PreProcessBuffer(((MessageImpl)message).GetBufferForWriting(theConnectionCapabilities, false)));
			}
		}

	    /// <summary>
	    /// Processes the specified buffer and prepares it to be written.  Does nothing
	    /// in this implementation but can be overridden.
	    /// </summary>
	    /// <param name="messageBuffer">The message buffer.</param>
	    /// <returns></returns>
	    public virtual ByteBuffer PreProcessBuffer(ByteBuffer messageBuffer)
		{
			return messageBuffer;
		}

	    /// <summary>
	    /// Closes and frees all resources consumed by the transport instance.
	    /// </summary>
	    /// <param name="notify">if set to <c>true</c> [notify].</param>
	    /// <param name="serverState">The server state.</param>
	    public virtual void Disconnect(bool notify, ServerConnectionState serverState = ServerConnectionState.Closed)
		{
			theSocketHandler.Disconnect(notify, serverState);
		}

	    private void DoInitialise()
		{
			CreateBuffers();
			CreateSocket();
		}

	    private static bool IsTopicSelected(string topicName, IEnumerable<TopicSelector> selectors)
	    {
	        return selectors.Any(selector => selector.Matches(topicName));
	    }

		/// <summary>
		/// This is set once during type initialisation from the value of endOfMessage at that
		/// moment; a later assignment to endOfMessage does not change it.
		/// </summary>
		public static char endOfMessageChar = (char)endOfMessage;

		public MessageSourceType SourceType
		{
			get { return MessageSourceType.Server; }
		}
		#endregion

		#region Event Raising Methods

		public void RaiseServerPingReceivedEvent(MessageImpl message, IDiffusionClientConnector connector)
		{
			Events.Raise(ServerPingReceived, this, new MessageEventArgs<ClientPingMessageImpl>(message as ClientPingMessageImpl, connector));
		}

		public void RaisePingResponseReceivedEvent(MessageImpl message, IDiffusionClientConnector connector)
		{
			Events.Raise(PingResponseReceived, this, new MessageEventArgs<ServerPingMessageImpl>(message as ServerPingMessageImpl, connector));
		}

		public void RaiseCredentialsRejectedEvent(MessageImpl message, IDiffusionClientConnector connector)
		{
			Events.Raise(CredentialsRejectedReceived, this, new MessageEventArgs<CredentialsRejectedMessage>(message as CredentialsRejectedMessage, connector));
		}

		public void RaiseTopicMessageReceivedEvent(TopicMessageImpl message, IDiffusionClientConnector connector)
		{
			Events.Raise(TopicMessageReceived, this, new MessageEventArgs<TopicMessageImpl>(message, connector));
		}

		public void RaiseTopicStatusChangedEvent(TopicStatusMessage message, IDiffusionClientConnector connector)
		{
			Events.Raise(TopicStatusChanged, this, new MessageEventArgs<TopicStatusMessage>(message, connector));
		}

		public void RaiseServerConnectedEvent(IDiffusionClientConnector connector)
		{
			Events.Raise(DiffusionServerConnected, this, new MessageEventArgs<TopicMessageImpl>(null, connector));
		}

		public void RaiseServerConnectionAttemptFailedEvent(ServerClosedEventArgs args, IDiffusionClientConnector connector)
		{
			Events.Raise(DiffusionServerConnectionAttemptFailed, this, args);
		}

		public void RaiseServerDisconnectedEvent(ServerClosedEventArgs args, IDiffusionClientConnector connector)
		{
			Events.Raise(DiffusionServerDisconnected, this, args);
		}

		public void RaiseServerRejectedCredentialsEvent(Credentials credentials, IDiffusionClientConnector connector)
		{
			Events.Raise(DiffusionServerCredentialsRejected, this, new ServerRejectedCredentialsEventArgs(connector, credentials));
		}

		public void RaiseMessageAcknowledgedEvent(TopicMessageImpl message, IDiffusionClientConnector connector)
		{
			Events.Raise(MessageAcknowledged, this, new MessageEventArgs<TopicMessageImpl>(message, connector));
		}

		public void RaiseMessageNotAcknowledgedEvent(TopicMessageImpl message, IDiffusionClientConnector connector)
		{
			Events.Raise(MessageNotAcknowledged, this, new MessageEventArgs<TopicMessageImpl>(message, connector));
		}

		#endregion
	}
}
