using System;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using EvteNex.DiffusionCore.BufferUnpacker;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Connection.Interfaces;
using EvteNex.DiffusionCore.Connection.Sockets;
using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient;
using EvteNex.DiffusionCore.Connection.Connectors.SSLHelpers;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Interfaces;
using EvteNex.DiffusionCore.Logging;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Ack;
using EvteNex.DiffusionCore.Messaging.Enums;
using EvteNex.DiffusionCore.Messaging.Ping;
using EvteNex.DiffusionCore.Messaging.Topic;


namespace EvteNex.DiffusionCore.Connection.Connectors
{
    #region Namespace Imports
    #endregion

    internal partial class DiffusionClientTCPSSLConnectionBase 
        : DiffusionExternalClientTcpConnector, ISSLConnector
    {
        #region Fields

        // Specific connection handler object which manages the data exchange
        protected SSLConnectionHandler theConnectionHandler;

        // Server connection details
        protected ServerDetailsImpl theServerDetails;

        #endregion


        #region Constructors

        /// <summary>
        /// Initialise creates the SSL handler and subscribes to its events, so the connector is
        /// usable straight after construction.
        /// </summary>
        public DiffusionClientTCPSSLConnectionBase(ServerDetailsImpl serverDetails)
        {
            theServerDetails = serverDetails;
            Initialise(serverDetails);
        }

        #endregion


        #region Connection startup

        /// <summary>
        /// Performs the main connection initialisation
        /// </summary>
        /// <param name="serverDetails">Server the connection is aimed at</param>
        private void Initialise(ServerDetailsImpl serverDetails)
        {
            // Cache the server parameters
            theServerDetails = serverDetails;

            // Determine the connection handler specific to the connection type we need to use
            InitialiseConnectionHandler(serverDetails);

            // Subscribe ourself to the available events from the connection handler
            SubscribeToEvents();
        }

        #endregion


        #region Properties

        public TcpClient Client
        {
            get
            {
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

        #endregion
        
        #region IDiffusionClientConnector

        /// <summary>
        /// The state comes only from the SSL handler, and the setter deliberately discards values
        /// so the base class can't override it.
        /// </summary>
        public override bool IsConnected
        {
            get
            {
                return theConnectionHandler.IsConnected;
            }

            set
            {
            }
        }


        /// <summary>
        /// A fresh SSL handler is built and subscribed before the base reconnect, because
        /// Disconnect unsubscribed from the old one.
        /// </summary>
        public override void Reconnect(string clientId)
        {
            // We need to create a new connection handler here...
            Initialise(theServerDetails);
            base.Reconnect(clientId);
        }

        public override void EndWrite()
        {
            theConnectionHandler.EndWrite();
        }

        /// <summary>
        /// Sends a buffer onto the channel
        /// </summary>
        /// <param name="buffer"></param>
        public override void WriteBufferToChannel(ByteBuffer buffer)
        {
            try
            {
                theConnectionHandler.WriteToStream(buffer.Bytes);
            }
            catch (Exception e)
            {
                LogService.Fatal("Failed to write message to SSL stream: " + e);
            }
        }

        /// <summary>
        /// Returns immediately when already disconnected, so the close request is sent at most
        /// once. The request is written before Disconnect tears the stream down.
        /// </summary>
        public override void Close(bool notify, bool async, ServerConnectionState serverState = ServerConnectionState.Closed)
        {
            //Only do this once per connection...
            if (!IsConnected)
            {
                return;
            }
            // The handler is detached before the close request, so the server closing in answer
            // is not reported instead of this close.
            theConnectionHandler.ServerDisconnected -= TheConnectionHandlerOnServerDisconnected;
            WriteMessage(new CloseRequestMessage(), true);
            Disconnect(notify, serverState);
       }

        /// <summary>
        /// Unsubscribing from the handler's disconnect event and muting socket notifications first
        /// stops the teardown itself from triggering a second ServerDisconnected. The socket is
        /// closed and listeners are notified in finally, so both happen even if closing the SSL
        /// stream throws.
        /// </summary>
        public override void Disconnect(bool notify, ServerConnectionState serverState = ServerConnectionState.Closed)
        {
            if (!theConnectionHandler.IsConnected)
            {
                return;
            }

            LogService.Info();

            theConnectionHandler.ServerDisconnected -= TheConnectionHandlerOnServerDisconnected;

            // Stop sending notifications...
            theSocketHandler.AllowSocketNotifications = false;

            // Terminate connection
            try
            {
                // Close the socket -  we have to tell the connection helper FIRST,
                // as otherwise it reacts on the basis of its connectionHelper loop being broken
                // and results in the serverDisconnected being running twice overall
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
                    ServerDisconnected(new ServerClosedEventArgs(ServerDetails, new DiffusionConnectorState(serverState)));
                }
            }
        }

        /// <summary>
        /// Puts the buffer to the SSL Stream Channel
        /// </summary>
        /// <param name="bytes"></param>
        public override void WriteBytesToChannel(byte[] bytes)
        {
            // The interaction time is updated even when the write is skipped or fails. Write
            // errors are logged and swallowed, never thrown to the caller.
            theLastInteraction = DateTime.Now;
            try
            {
                if ( theConnectionHandler != null && theConnectionHandler.IsConnected )
                {
                    theConnectionHandler.WriteToStream( bytes );
                }
            }
            catch(Exception e)
            {
                LogService.Error(e.Message);
            }
          }

        #endregion

        #region Private Methods

        private void SubscribeToEvents()
        {
            theConnectionHandler.DataReceived += TheConnectionHandlerOnDataReceived;
            theConnectionHandler.ServerDisconnected += TheConnectionHandlerOnServerDisconnected;
        }
        #endregion 

        #region Socket events
        /// <summary>
        /// Event invoked when the connection handler has received data, which is passed on
        /// for message processing
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void TheConnectionHandlerOnDataReceived(Object sender, SslResponseCompleteEventArgs args)
        {
            ProcessMessage(args.Buffer);
        }


        /// <summary>
        /// The handler unsubscribes itself before notifying, so the handler reports a disconnect at
        /// most once per subscription.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void TheConnectionHandlerOnServerDisconnected(Object sender, ServerClosedEventArgs args)
        {
            theConnectionHandler.ServerDisconnected -= TheConnectionHandlerOnServerDisconnected;
            ServerDisconnected(args);
        }

        #endregion

      
    }
}
