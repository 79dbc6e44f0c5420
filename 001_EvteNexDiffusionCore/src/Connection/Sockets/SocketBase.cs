/*
 * Wraps one client TCP socket: ClientSocket.Start resolves the host, builds and optionally binds
 * the socket, then connects either with a blocking call through DoConnect or asynchronously
 * through DoConnectAsync. Asynchronous completions all arrive in OnAsyncSocketOperationCompleted,
 * which sends connect results to ConnectCompleted and receive results to ReceiveCompleted. After a
 * connect, StartReceiveLoop keeps reposting a receive on the shared theReceiveArgs, and each chunk
 * is copied out and raised as DataReceived. Outgoing bytes go straight to the socket or, when
 * APIProperties.FastWrites is set, through a 2048-byte BufferedStream created on connect. An
 * error, a zero-byte read or a network address change clears IsConnected and goes to
 * ProcessSocketError, which closes the socket through DoSocketClose and may raise ConnectionClosed
 * or ConnectionFailed. isClosing is cleared only in the constructor, so once a close starts, later
 * closes, connect completions and receive-loop starts are skipped.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Connection.Interfaces;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.ExtensionMethods;
using EvteNex.DiffusionCore.Interfaces;
using EvteNex.DiffusionCore.Logging;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.PropertyHandlers;

namespace EvteNex.DiffusionCore.Connection.Sockets
{
    // Simple abstract class for Sockets
    [Obsolete("SocketBase will be removed in the next version. ClientSocket will inherit from " +
              "IDiffusionSocket instead.")]
    public abstract class SocketBase : IDiffusionSocket
    {
        /// <summary>
        /// Gates the ConnectionClosed and ConnectionFailed events raised from ProcessSocketError;
        /// ClientSocket.Start sets it true, while Disconnect raises its event whatever its value.
        /// </summary>
        public bool AllowSocketNotifications
        {
            get { return allowSocketNotifications; }
            set { allowSocketNotifications = value; }
        }

        /// <summary>
        /// Starts from APIProperties.GetMaximumMessageSize and can be overwritten by the
        /// ClientSocket constructor through MaxBufferSize.
        /// </summary>
        protected int theMaxBufferSize = APIProperties.GetMaximumMessageSize();
        /// <summary>
        /// Created only after a connect succeeds, on the socket's NetworkStream; the send methods
        /// use it only when APIProperties.FastWrites is set, and EndWrite flushes it.
        /// </summary>
        private BufferedStream bufferedWriteStream;
        protected bool allowSocketNotifications;

        /// <summary>
        /// One reusable args object for every receive: created in the constructor, given a buffer
        /// in StartReceiveLoop, and disposed and nulled by DoSocketClose.
        /// </summary>
        protected SocketAsyncEventArgs theReceiveArgs;

        public bool SocketConnected
        {
            // Socket.Connected reflects the last operation, not the live link, and this throws
            // once DoSocketClose has set theSocket to null.
            get { return theSocket.Connected; }
        }

        public Socket Socket
        {
            get { return theSocket; }
            set { theSocket = value; }
        }

        public ISyncMessageHandler MessageHandler { get; set; }
        public ServerDetailsImpl ServerDetails { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public int TcpKeepAliveInterval { get; set; }

        public int MaxBufferSize
        {
            get { return theMaxBufferSize; }
            set
            {
                theMaxBufferSize = value;
            }
        }

        protected Socket theSocket;
        protected IPHostEntry hostEntry;
        /// <summary>
        /// Chosen by ClientSocket.Start; CreateSocketArgs copies it into each new args as
        /// RemoteEndPoint.
        /// </summary>
        public IPEndPoint theipEndPoint;

        // Mono ends its address watcher with the last handler, and a quick new one then crashes
        // the process; this handler keeps one alive for the life of the process.
        static SocketBase()
        {
            NetworkChange.NetworkAddressChanged += delegate { };
        }

        protected SocketBase(int port, ISyncMessageHandler messageHandler)
        {
            isClosing = false;
            Port = port;
            theReceiveArgs = new SocketAsyncEventArgs();
            MessageHandler = messageHandler;

            // The abstract InitialiseSocket runs here, before the derived constructor body, so
            // values such as Host that the ClientSocket constructor assigns are not yet set.
            DoInitialise();
        }

        public abstract void InitialiseSocket();

        public TcpClient TcpClient
        {
            // Builds a new TcpClient around the current socket on each read; TcpStream goes
            // through it to reach the NetworkStream under the buffered writer.
            get { return new TcpClient { Client = theSocket }; }
        }

        public NetworkStream TcpStream
        {
            get { return TcpClient.GetStream(); }
        }

        public void Close()
        {
            // IsConnected is cleared first, so a pending receive that fails during shutdown is not
            // reported again, since that error branch checks IsConnected.
            IsConnected = false;
            DoSocketClose();
        }

        protected bool isClosing;

        public event EventHandler<ServerClosedEventArgs> ConnectionClosed;
        public event EventHandler<ServerClosedEventArgs> ConnectionFailed;
        public event EventHandler<MessageEventArgs> DataReceived;

        public void SendBytes(byte[] bytes)
        {
            // Bytes are dropped without notice when there is no connected socket, and write
            // failures here are only logged, leaving the connection state unchanged.
            if (theSocket == null || !theSocket.Connected)
            {
                return;
            }

            try
            {
                if (APIProperties.FastWrites)
                {
                    // With FastWrites the bytes stay in the buffered stream until EndWrite flushes
                    // it or its 2048-byte buffer fills.
                    bufferedWriteStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    theSocket.Send(bytes);
                }
            }
            catch (Exception ex)
            {
                LogService.Error("Error writing data: " + ex.Message);
            }
        }
        
        public void SendBuffer(ByteBuffer buffer)
        {
            // Stays 0 unless a direct Send returns, so an error reported from the buffered path
            // carries zero bytes transferred.
            int count = 0;

            // This checks IsConnected, while SendBytes checks theSocket.Connected.
            if (!IsConnected)
            {
                return;
            }

            try
            {
                if (APIProperties.FastWrites)
                {
                    bufferedWriteStream.Write(buffer.Bytes, 0, buffer.Bytes.Length);
                    // Flushed at once, so each buffer goes out whole instead of waiting for
                    // EndWrite.
                    bufferedWriteStream.Flush();
                }
                else
                {
                    count = theSocket.Send(buffer.Bytes);
                }
            }
            catch (IOException ex)
            {
                // Checking and clearing IsConnected makes only the first failing send report the
                // loss; later sends return at the top.
                if (IsConnected)
                {
                    IsConnected = false;
                    // NetworkStream wraps socket failures in IOException; the inner
                    // SocketException's code is used when present, otherwise ConnectionAborted is
                    // reported.
                    var socketEx = ex.InnerException as SocketException;
                    ProcessSocketError(socketEx != null ? socketEx.SocketErrorCode : SocketError.ConnectionAborted,
                                       count, ServerConnectionState.Closed);
                }
            }
            catch (SocketException ex)
            {
                if (IsConnected)
                {
                    IsConnected = false;
                    ProcessSocketError(ex.SocketErrorCode, count, ServerConnectionState.Closed);
                }
            }
        }

        public void BeginWrite()
        {
        }

        // This is potentially done in a different thread, so shouldn't try to do
        // anything which may block... just write to buffer!
        public void EndWrite()
        {
            if (!IsConnected)
            {
                return;
            }

            try
            {
                // Flush errors are only logged and do not change IsConnected.
                bufferedWriteStream.Flush();
            }
            catch (Exception ex)
            {
                LogService.Error("Error performing flush to stream: " + ex.Message);
            }
        }

        /// <summary>
        /// The handler detaches itself from args on entry, so it runs at most once for each time an
        /// operation attaches it; every new connect or receive passes it to the helper again.
        /// </summary>
        protected void OnAsyncSocketOperationCompleted(object sender, SocketAsyncEventArgs args)
        {
            // Bit of a hack to stop infinite 'zero bytes sent' becauase socket
            // has been closed down and the event handler tries to receive: 
            args.Completed -= OnAsyncSocketOperationCompleted;

            // Tell timer that the operation has completed so that it will not
            // generate a timeout for the socket connection.
            var userTokenArg = args.UserToken as SocketState;
            if (userTokenArg != null && userTokenArg.TimerActive)
            {
                LogService.Info("Stopping socket connection timer.");
                userTokenArg.StopTimer();
            }

            // Async send or connect
            if (args.LastOperation == SocketAsyncOperation.Connect || args.LastOperation == SocketAsyncOperation.None)
            {
                if (!isClosing)
                {
                    ConnectCompleted(args);
                }
            }
            else /* Async receive */
            {
                if (args.SocketError == SocketError.Success)
                {
                    // A successful zero-byte receive means the peer closed the stream;
                    // ProcessSocketError reports it as ZeroBytesReceived with NoData.
                    if (args.BytesTransferred == 0)
                    {
                        IsConnected = false;
                        ProcessSocketError(args.SocketError, args.BytesTransferred, ServerConnectionState.None, args);
                        return;
                    }

                    // Only Receive is handled; any other successful operation is ignored here.
                    switch (args.LastOperation)
                    {
                        case SocketAsyncOperation.Receive:
                            ReceiveCompleted(args);
                            break;
                    }
                }
                else
                {
                    // handle server mishap
                    if (IsConnected)
                    {
                        // Reported only while still connected, so failures caused by a close
                        // already under way, which cleared IsConnected, stay silent.
                        IsConnected = false;
                        ProcessSocketError(args.SocketError, args.BytesTransferred, ServerConnectionState.Closed, args);
                    }
                }
            }
        }

        // Completion method is called by OnAsyncSocketOperationCompleted (which is a callback supplied with
        // SocketAsync() call)
        protected void ConnectCompleted(SocketAsyncEventArgs args)
        {
            LogService.Info("");

            try
            {
                // A connect completion that arrives after a close began is dropped.
                if (isClosing && !IsConnected)
                {
                    return;
                }

                IsConnected = (args.SocketError == SocketError.Success);
                var userTokenArg = args.UserToken as SocketState;

                if (userTokenArg == null)
                {
                    return;
                }

                if (IsConnected)
                {
                    // Created before HandleConnect is called, so FastWrites sends made from then
                    // on have a stream to write to.
                    bufferedWriteStream = new BufferedStream(TcpStream, 2048);

                    if (TcpKeepAliveInterval > 0)
                    {
                        // Keep-alive probes start after 1000 ms idle and repeat every
                        // TcpKeepAliveInterval milliseconds; a value of 0 or less leaves the
                        // system defaults.
                        SetTcpKeepAlive(theSocket, true, 1000u,
                                        (uint) TcpKeepAliveInterval);
                    }
                    // Subscribed for each connection and removed in DoSocketClose, so an address
                    // change while connected drops the link as NetworkDown with state Lost.
                    NetworkChange.NetworkAddressChanged += NetworkChangeNetworkAddressChanged;
                    MessageHandler.HandleConnect(args);
                }
                else
                {
                    IsConnected = false;
                    ProcessSocketError(args.SocketError, args.BytesTransferred, ServerConnectionState.Failed, args);
                }
            }
            catch (Exception ex)
            {
                LogService.Error(ex);
            }
            finally
            {
                // Runs on every exit, so the args no longer hold the SocketState once the connect
                // result is handled.
                args.UserToken = null;
                args = null;
                GC.Collect();
            }
        }

        /// <summary>
        /// Any address change on the machine, even on an interface this connection does not use, is
        /// treated as a lost network while connected.
        /// </summary>
        private void NetworkChangeNetworkAddressChanged(object sender, EventArgs args)
        {
            if (!IsConnected)
            {
                return;
            }

            IsConnected = false;
            ProcessSocketError(SocketError.NetworkDown, 0, ServerConnectionState.Lost);
        }

        protected void ReceiveCompleted(SocketAsyncEventArgs args)
        {
            try
            {
                // Checked before copying, since DoSocketClose may have nulled theSocket while this
                // receive was in flight.
                if (theSocket == null || !theSocket.Connected || !IsConnected)
                {
                    return;
                }

                // This gets fired when data is actually received
                var buffer = new byte[args.BytesTransferred];
                // Only the bytes read are copied out, so if 300 bytes arrived into the larger
                // receive buffer, handlers get a 300-byte array and the shared buffer can be
                // reused.
                Buffer.BlockCopy(args.Buffer, 0, buffer, 0, args.BytesTransferred);

                // The next receive is posted only after the handlers return, so they run one chunk
                // at a time; if a handler throws, the exception is logged and no further receive
                // is posted.
                DataReceived.Raise(this, new MessageEventArgs(buffer));

                // Get ready for the next receive
                DoReceiveAsync(theReceiveArgs);
            }
            catch (Exception e)
            {
                LogService.Error("Caught exception: " + e);
            }
        }

        /// <summary>
        /// Blocking connect used by Start(false); any exception reaches the caller, and the
        /// buffered writer is created only after the connect succeeds.
        /// </summary>
        protected bool DoConnect(IPEndPoint endPoint, SocketAsyncEventArgs args)
        {
            try
            {
                // Need to do this to throw exception
                theSocket.Connect(endPoint);
                bufferedWriteStream = new BufferedStream(TcpStream, 2048);
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The args carry the SocketState token and RemoteEndPoint, and the result comes back
        /// through OnAsyncSocketOperationCompleted.
        /// </summary>
        protected void DoConnectAsync(Socket socket, SocketAsyncEventArgs args)
        {
            LogService.Info("");

            // Just pass generic details held in the args
            AsyncSocketMethodHelpers.InvokeTimedAsyncConnect(theSocket, OnAsyncSocketOperationCompleted, args);
        }

        /// <summary>
        /// Does nothing once the socket is gone or disconnected, which is what ends the receive
        /// loop.
        /// </summary>
        protected virtual void DoReceiveAsync(SocketAsyncEventArgs args)
        {
            if (theSocket != null && theSocket.Connected)
            {
                AsyncSocketMethodHelpers.InvokeAsyncMethod(theSocket, theSocket.ReceiveAsync,
                                                           OnAsyncSocketOperationCompleted, args);
            }
        }

        /// <summary>
        /// The socket is closed before any event is raised, so ConnectionClosed and
        /// ConnectionFailed handlers always see it shut, and it is closed even when notifications
        /// are off.
        /// </summary>
        protected void ProcessSocketError(SocketError socketError, int bytesTransferred,
                                          ServerConnectionState state = ServerConnectionState.None,
                                          SocketAsyncEventArgs args = null)
        {
            LogService.Info("Socket error: " + socketError);

            DoSocketClose();

            if (!AllowSocketNotifications)
            {
                return;
            }

            // A failed connect with ConnectionRefused raises ConnectionFailed with state Failed;
            // ConnectionReset during a receive raises ConnectionClosed with the caller's state
            // Closed; Success with 0 bytes becomes ZeroBytesReceived.
            switch (socketError)
            {
                case SocketError.Success:
                    if (bytesTransferred == 0)
                    {
                        RaiseConnectionClosedEvent(
                            new ServerClosedEventArgs(
                                ServerDetails,
                                new DiffusionConnectorState(ServerConnectionState.ZeroBytesReceived,
                                                            SocketError.NoData)));
                        break;
                    }
                    RaiseConnectionClosedEvent(
                        new ServerClosedEventArgs(ServerDetails,
                                                  new DiffusionConnectorState(state, socketError)));
                    break;
                case SocketError.NetworkDown:
                case SocketError.ConnectionAborted:
                case SocketError.ConnectionReset:
                case SocketError.TimedOut:
                    RaiseConnectionClosedEvent(
                        new ServerClosedEventArgs(ServerDetails,
                                                  new DiffusionConnectorState(state, socketError)));
                    break;

                default:
                    RaiseConnectionFailedEvent(
                        new ServerClosedEventArgs(ServerDetails,
                                                  new DiffusionConnectorState(ServerConnectionState.Failed,
                                                                              socketError)));
                    break;
            }
        }

        /// <summary>
        /// Builds args with a new SocketState timed by ServerDetails.ConnectionTimeout and the
        /// current endpoint; if that throws ObjectDisposedException, it is logged and null is
        /// returned.
        /// </summary>
        protected SocketAsyncEventArgs CreateSocketArgs(Byte[] buffer = null, Boolean send = true)
        {
            try
            {
                var state = new SocketState(theSocket, ServerDetails.ConnectionTimeout, send);
                var args = new SocketAsyncEventArgs { UserToken = state, RemoteEndPoint = theipEndPoint };

                if (buffer != null)
                {
                    args.SetBuffer(buffer, 0, buffer.Length);
                }

                return args;
            }
            catch (ObjectDisposedException e)
            {
                LogService.Fatal("Exception: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Synchronized locks the instance, so concurrent callers such as the receive callback, a
        /// network change and Close run one at a time, and the isClosing check lets only the first
        /// one close.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected void DoSocketClose()
        {
            LogService.Info("");
            if (isClosing || theSocket == null)
            {
                return;
            }

            isClosing = true;

            try
            {
                if (theSocket.Connected)
                {
                    LogService.Info("Socket SHUTDOWN");
                    theSocket.Shutdown(SocketShutdown.Both);
                }

                // Once disposed, theReceiveArgs is not used again, because StartReceiveLoop
                // returns while isClosing is set.
                if (theReceiveArgs != null)
                {
                    theReceiveArgs.Dispose();
                    theReceiveArgs = null;
                }
            }
            catch (Exception e)
            {
                LogService.Error(e);
            }
            finally
            {
                // The finally runs even when Shutdown throws, so the handler and the network
                // subscription are released and theSocket ends null.
                MessageHandler = null;
                NetworkChange.NetworkAddressChanged -= NetworkChangeNetworkAddressChanged;

                LogService.Info("Socket CLOSE");
                theSocket.Close();
                LogService.Info("Socket NULLIFY");
                theSocket = null;
                GC.Collect();
            }
        }

        public void StartReceiveLoop()
        {
            // Meant to run after a successful asynchronous connect: it gives theReceiveArgs a
            // fresh buffer of APIProperties.TCPReceiveBufferSize bytes and posts the first
            // receive, after which ReceiveCompleted keeps the loop going.
            if (!IsConnected || isClosing)
            {
                return;
            }

            LogService.Info("");
            theReceiveArgs.SetBuffer(new byte[APIProperties.TCPReceiveBufferSize], 0,
                                     APIProperties.TCPReceiveBufferSize);
            DoReceiveAsync(theReceiveArgs);
        }

        public abstract void Start(bool async);

        private void DoInitialise()
        {
            InitialiseSocket();
        }

        protected void RaiseConnectionClosedEvent(ServerClosedEventArgs args)
        {
            ConnectionClosed.Raise(this, args);
        }

        protected void RaiseConnectionFailedEvent(ServerClosedEventArgs args)
        {
            ConnectionFailed.Raise(this, args);
        }

        private static void SetTcpKeepAlive(Socket s, bool on, uint time, uint interval)
        {
            // Packs three 4-byte unsigned values, the on flag, idle time and probe interval in
            // milliseconds, for the KeepAliveValues control code; on=true, time=1000 and
            // interval=5000 put 1, 1000 and 5000 at offsets 0, 4 and 8.
            byte[] data = new byte[Marshal.SizeOf(default(uint))*3];

            BitConverter.GetBytes((uint) (on ? 1 : 0)).CopyTo(data, 0);
            BitConverter.GetBytes(time).CopyTo(data, Marshal.SizeOf(default(uint)));
            BitConverter.GetBytes(interval).CopyTo(data, Marshal.SizeOf(default(uint))*2);

            s.IOControl(IOControlCode.KeepAliveValues, data, null);
        }

        public Socket RawSocket { get { return theSocket; } }
        /// <summary>
        /// Within this class it becomes true only in ConnectCompleted, and every error path clears
        /// it before reporting, so each loss is reported once.
        /// </summary>
        public bool IsConnected { get; set; }
    }

    [Obsolete("The network socket will not be directly accessible in future versions.")]
    public class ClientSocket : SocketBase
    {
        public override void InitialiseSocket()
        {
        }

        // async connection
        public override void Start(bool async)
        {
            // Host, Port and ServerDetails must be set before this runs; ServerDetails supplies
            // the buffer sizes, NoDelay, bind address and timeout.
            AllowSocketNotifications = true;
            bool isLocalhost = false;
            IPAddress[] hostIPs;

            try
            {
                // Resolution failures, including a null or unknown Host, are rethrown as
                // DiffusionConnectionException.
                hostIPs = Dns.GetHostAddresses(Host);
            }
            catch (Exception ex)
            {
                throw new DiffusionConnectionException(ex.Message);
            }

            if (hostIPs != null && hostIPs.Where(IPAddress.IsLoopback).Any())
            {
                LogService.Info("IS localhost...");
                theipEndPoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), Port);
                LogService.Info("IP endpoint: " + theipEndPoint);
                isLocalhost = true;
            }

            if (!isLocalhost)
            {
                LogService.Info("NOT localhost...");
                IPAddress ipAddress;

                // A literal IP skips the second lookup; otherwise only the first entry of the
                // address list is used, and later addresses are never tried.
                if (IPAddress.TryParse(Host, out ipAddress))
                {
                    // IP address specified, just connect
                    theipEndPoint = new IPEndPoint(ipAddress, Port);
                }
                else
                {
                    // will query DNS
                    try
                    {
                        hostEntry = Dns.GetHostEntry(Host);

                        if (hostEntry.AddressList.Length > 0)
                        {
                            theipEndPoint = new IPEndPoint(hostEntry.AddressList[0], Port);
                        }
                        else
                        {
                            LogService.Error("Unable to resolve address list for host: " + Host);
                            throw new Exception("ERROR: Unable to resolve address list for host: " + Host);
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }

            if (theipEndPoint == null)
            {
                return;
            }

            LogService.Info("Connecting to IP endpoint: " + theipEndPoint);
            
            // inet,stream,tcp == standard ipv4 network connection
            // inet,dgram,none == udp
            // inet6,stream,tcp == ipv6 connection

            theSocket = new Socket(theipEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
                {
                    SendBufferSize = ServerDetails.OutputBufferSize,
                    ReceiveBufferSize = ServerDetails.InputBufferSize,
                    ReceiveTimeout = APIProperties.GetConnectionTimeout(),
                    NoDelay = ServerDetails.TcpNoDelay
                };

            // Bind socket if BindAddress has been set.
            if (ServerDetails.LocalSocketAddress != null)
            {
                try
                {
                    LogService.Info("Attempting to bind to endpoint: " + ServerDetails.LocalSocketAddress);
                    // Binding must happen before the connect, because it fixes the local address
                    // the connection uses.
                    theSocket.Bind(ServerDetails.LocalSocketAddress);
                }
                catch (Exception)
                {
                    throw;
                }
            }

            // The SocketState token lets ConnectCompleted go on; without it that method returns
            // before creating the writer or calling HandleConnect.
            var state = new SocketState(theSocket, ServerDetails.ConnectionTimeout, true);
            var args = new SocketAsyncEventArgs { UserToken = state, RemoteEndPoint = theipEndPoint };

            // Synchronous: Use a timeout to perform a synchronous connect
            if (async)
            {
                // Returns as soon as the connect is started; ConnectCompleted later sets
                // IsConnected and calls MessageHandler.HandleConnect.
                DoConnectAsync(theSocket, args);
            }
            else
            {
                // The blocking path also caps send time with the connection timeout; on failure
                // the socket is closed and the exception reaches the caller, with no
                // ConnectionFailed event.
                theSocket.SendTimeout = APIProperties.GetConnectionTimeout();

                try
                {
                    DoConnect(theipEndPoint, args);
                }
                catch (Exception)
                {
                    theSocket.Close();
                    throw;
                }
            }
        }

        /// <summary>
        /// Closes the same way as Close, then raises ConnectionClosed with a null socket error,
        /// whatever AllowSocketNotifications says.
        /// </summary>
        public void Disconnect(bool notify, ServerConnectionState serverState)
        {
            IsConnected = false;
            DoSocketClose();

            if (notify)
            {
                RaiseConnectionClosedEvent(
                    new ServerClosedEventArgs(ServerDetails,
                                              new DiffusionConnectorState(serverState, null)));
            }
        }

        /// <summary>
        /// Port stays 0 until set, and Host and ServerDetails must be assigned before Start.
        /// </summary>
        public ClientSocket(ISyncMessageHandler messageHandler) : base(0, messageHandler)
        {
            MessageHandler = messageHandler;
        }

        public ClientSocket(ISyncMessageHandler messageHandler, string host, int port,
                            int maxBufferSize) : base(0, messageHandler)
        {
            // These are assigned after the base constructor has already run InitialiseSocket with
            // port 0.
            Host = host;
            Port = port;
            MaxBufferSize = maxBufferSize;
        }
    }
}
