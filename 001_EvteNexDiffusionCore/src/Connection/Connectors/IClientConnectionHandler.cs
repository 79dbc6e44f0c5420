/*
 * Defines what a client-side transport must provide: the IConnectionHandler status and termination
 * callbacks, buffer message parsing, and message-source identity. On top of these it adds server
 * details, credentials, listener collections, and the handshake and write steps a connection goes
 * through. The handshake steps come in ByteBuffer and string forms. IConnectionHandler is the
 * smaller contract holding only connection status and the two termination callbacks.
 */
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using EvteNex.DiffusionCore.Messaging.Ack;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Connection.Interfaces;
using EvteNex.DiffusionCore.Connection.Sockets;

namespace EvteNex.DiffusionCore.Connection.Connectors
{
    /// <summary>
    /// Defines the core contract to be fulfilled when implementing a client-side transport.
    /// </summary>
    public interface IClientConnectionHandler
        : IConnectionHandler, // Generic connection facets
        IDiffusionBufferMessageHandler, // Required for the buffer servicing aspects of connection life-cycle
        Messaging.IMessageSource // Used by low-level 'writers' to the byte buffer
    {
        #region Properties required by IClientConnectionHandler
        IServerDetails ServerDetails { get; set; }
        Credentials Credentials { get; set; }
        List<IServerConnectionListener> ServerConnectionListeners { get; set; }

        Interfaces.IServerPingResponseListener PingListener { get; set; }

        Messaging.Ack.IServerAckListener AckListener { get; set; }

        Wintellect.PowerCollections.Bag<Messaging.Topic.TopicListenerImpl> ActionListeners {get;set;}

        long AckTimeout { get; set; }

        bool HasDefaultListener { get; }

        bool HasTopicListeners();

        bool CascadeTransports { get; set; }

        #endregion


        #region Methods inherited only by IClientConnectionHandler clients
        /// <summary>
        /// The async flag chooses between a blocking and a non-blocking connection attempt; here it
        /// has no default, unlike the event publisher's version.
        /// </summary>
        void CreateDiffusionConnection(String data, bool async);
        ByteBuffer WriteRegistrationHeader(byte type, ClientSocket clientSocket, params String[] data);

        String DoHandshakeAndGetInitialResponse(ClientSocket socket);
        ByteBuffer GetInitialResponse(ClientSocket clientSocket);
        bool VerifyInitialResponse(ByteBuffer response, ref String errorString);
        bool VerifyInitialResponse(String response);
        void ProcessInitialResponse(ByteBuffer response);
        void ProcessInitialResponse(String response);
        void HandleBufferMessage(byte[] message);
        /// <summary>
        /// Two write paths: one for a prepared ByteBuffer and one for a raw byte array.
        /// </summary>
        void WriteBufferToChannel(ByteBuffer buffer);
        void WriteBytesToChannel(byte[] bytes);
        /// <summary>
        /// Unlike IDiffusionClientConnector.Close, serverState has no default here, so every caller
        /// through this interface must supply it.
        /// </summary>
        void Close(bool notify, bool async, ServerConnectionState serverState);
        #endregion
    }

    /// <summary>
    /// Inside the Connectors namespace this base name resolves to the Connectors version, which
    /// returns a MessageImpl from a buffer and alias map, because the enclosing namespace is
    /// searched before the outer Connection namespace.
    /// </summary>
    public interface IConnectionHandler
        :
        IDiffusionBufferMessageHandler // Required for the buffer servicing aspects of connection life-cycle
        
    {
        /// <summary>
        /// Read-only here, so holders of only this interface cannot change the connected flag.
        /// </summary>
        bool IsConnected
        {
            get;
        }

        void ConnectionClosed();
        void ConnectionLost();
    }
}
