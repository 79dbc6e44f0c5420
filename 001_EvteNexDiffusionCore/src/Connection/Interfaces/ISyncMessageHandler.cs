/*
 * Declares a handler that takes incoming data either as a raw byte array or as a ByteBuffer. It
 * also handles a socket connect completion and is told of connection, connection failure,
 * credential rejection and disconnection.
 */
using System.Net.Sockets;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Topic;

namespace EvteNex.DiffusionCore.Connection.Interfaces
{
    public interface ISyncMessageHandler
    {
        void ProcessMessage(byte[] data);

        void ProcessMessage(ByteBuffer buffer);

        void HandleConnect(SocketAsyncEventArgs args);
        void ServerConnected();
        void ServerConnectionAttemptFailed(ServerClosedEventArgs args);
        void ServerRejectedCredentials(Credentials credentials);
        void ServerDisconnected(ServerClosedEventArgs args);

    }
}
