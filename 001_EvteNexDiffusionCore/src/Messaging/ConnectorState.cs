using System;
using System.Net.Sockets;
using EvteNex.DiffusionCore.Connection;

namespace EvteNex.DiffusionCore.Messaging
{
    /// <summary>
    /// Building these args writes a readable message into ConnectionState.Details, so the state
    /// object passed in is changed by this constructor.
    /// </summary>
    public class ServerClosedEventArgs : EventArgs
    {
        public object Client { get; set; }

        public IServerDetails ServerDetails { get; private set; }
        public DiffusionConnectorState ConnectionState { get; private set; }

        public ServerClosedEventArgs(IServerDetails serverDetails, DiffusionConnectorState connectionState)
        {
            ServerDetails = serverDetails;
            ConnectionState = connectionState;
            CreateDetailsMessage(ConnectionState);
        }

        private void CreateDetailsMessage(DiffusionConnectorState state)
        {
            if (state.SocketState.HasValue)
            {
                // The socket error text is written first; the switch then puts a plain-language
                // sentence before it, giving "<sentence>  Actual error: '<error>'.".
                ConnectionState.Details = string.Format("  Actual error: '{0}'.", state.SocketState.Value);
                switch (state.SocketState.Value)
                {
                    case SocketError.ConnectionAborted:
                        ConnectionState.Details = ConnectionState.Details.Insert(0, "The connection from this client to the Diffusion server was aborted.");
                        break;
                    case SocketError.ConnectionReset: // Server dying or network unstable
                        ConnectionState.Details = ConnectionState.Details.Insert(0, "The connection from this client to the Diffusion server was reset.");
                        break;
                    case SocketError.ConnectionRefused: // Server blocking connections (full?)
                        ConnectionState.Details = ConnectionState.Details.Insert(0, "The connection from this client to the Diffusion server was refused.");
                        break;
                    case SocketError.NoData: // name resolved but not address
                        ConnectionState.Details = ConnectionState.Details.Insert(0, "The connection from this client to the Diffusion server was terminated remotely, probably by the Diffusion server itself.");
                        break;
                    case SocketError.TimedOut:
                        ConnectionState.Details = ConnectionState.Details.Insert(0, "The connection from this client to the Diffusion server has timed out.");
                        break;
                    case SocketError.NetworkDown:
                        ConnectionState.Details = ConnectionState.Details.Insert(0, "The connection from this client to the Diffusion server has been lost due to a networking error.");
                        break;
                    default:
                        // For socket errors not listed, the default case replaces the whole text
                        // rather than putting a sentence before it.
                        ConnectionState.Details = "The connection from this client to the Diffusion server has been terminated with the error: " + state.SocketState;
                        break;
                }
            }
            else
            {
                // With no socket error and no earlier details, the close is reported as explicit;
                // any existing detail is kept and given a failure prefix.
                if(String.IsNullOrEmpty(ConnectionState.Details))
                {
                    ConnectionState.Details = "The connection from this client to the Diffusion server was explicitly closed.";
                }
                else
                {
                    ConnectionState.Details = ConnectionState.Details.Insert(0, "The connection from this client to the Diffusion server has failed.  Reason: ");
                }                
            }
        }
    }

    /// <summary>
    /// Details the ConnectionState of the DiffusionConnector.
    /// </summary>
    /// <seealso cref="DiffusionConnector"/>
    /// <seealso cref="ServerClosedEventArgs"/>
    public class DiffusionConnectorState
    {
        public SocketError? SocketState { get; set; }
        public ServerConnectionState? ServerState { get; set; }
        public String Details { get; set; }

        /// <summary>
        /// Every part is optional, so a state can carry only a server state, only a socket error,
        /// or neither.
        /// </summary>
        public DiffusionConnectorState(ServerConnectionState? serverState = null, SocketError? socketState = null, String errorDetails = null)
        {
            SocketState = socketState;
            ServerState = serverState;
            Details = errorDetails;
        }

        public bool ConnectionFailed()
        {
            // This is true for any of five server-state and socket-error pairings; a closed state
            // with a reset, or a clean close, does not count as failed.
            return ServerConnectionRefusedWithSocketTimeout() ||
                    ServerClosedWithAbort() ||
                    ConnectionToServerFailedWithSocketRefused() ||
                    ConnectionToServerFailedWithSocketTimeout() ||
                    ServerConnectionFailed();
        }

        public bool ServerClosedWithReset()
        {
            return ServerState == ServerConnectionState.Closed && SocketState == SocketError.ConnectionReset;
        }

        public bool ServerClosedWithCtrlC()
        {
            // This checks the same pairing as ServerClosedWithAbort.
            return ServerState == ServerConnectionState.ZeroBytesReceived && SocketState == SocketError.ConnectionAborted;
        }

        /// <summary>
        /// When the client is not connected to a DiffusionServer, this property is true, false otherwise.
        /// If this property is true, then the host name may not have been resolved, the port may be blocked, the server may have been closed cleanly.
        /// </summary>
        public Boolean ServerConnectionClosed()
        {
            return ServerState == ServerConnectionState.Closed && !SocketState.HasValue;
        }

        /// <summary>
        /// True when the server refused the connection and the socket timed out.
        /// </summary>
        private Boolean ServerConnectionRefusedWithSocketTimeout()
        {
            return ServerState == ServerConnectionState.Refused && SocketState == SocketError.TimedOut;
        }

        /// <summary>
        /// True when zero bytes were received from the server and the socket connection was aborted.
        /// </summary>
        private Boolean ServerClosedWithAbort()
        {
            return ServerState == ServerConnectionState.ZeroBytesReceived && SocketState == SocketError.ConnectionAborted;
        }

        /// <summary>
        /// If this property is true, the client was unable to connect to the DiffusionServer. This could be because the host is unreachable (check hostName and port), communication is blocked, your certificate is not authorized to connect to this server, or the server is not accepting connections.
        /// </summary>
        private Boolean ServerConnectionFailed()
        {
            // This is true only for a failure with no socket error recorded; failures with refused
            // or timed-out sockets are handled by the methods below.
            return ServerState == ServerConnectionState.Failed && !SocketState.HasValue;
        }  
     
        /// <summary>
        /// If the ConnectionState is not complete, and the ConnectionResult is Failed, then this property will be true.
        /// If the ConnectionResult is Failed, then the client was unable to connect to the DiffusionServer.
        /// This could be because the host is unreachable (check hostName and port),
        /// communication is blocked, your certificate is not authorized to connect to this server, or the server is not accepting connections.
        /// </summary>
        private Boolean ConnectionToServerFailed()
        {
            return ServerState == ServerConnectionState.Failed;
        }

        private Boolean ConnectionToServerFailedWithSocketRefused()
        {
            if (ConnectionToServerFailed())
            {
                return SocketState == SocketError.ConnectionRefused;
            }
            return false;
        }

        private Boolean ConnectionToServerFailedWithSocketTimeout()
        {
            if (ConnectionToServerFailed())
            {
                return SocketState == SocketError.TimedOut;
            }
            return false;
        }
    }
}
