/*
 * Declares the events a client raises for received topic messages, topic status changes, pings,
 * credential rejections, connection changes and acknowledgements. Message events wrap the received
 * message in MessageEventArgs, while the connection failure and disconnection events carry
 * ServerClosedEventArgs instead.
 */
using System;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Ping;
using EvteNex.DiffusionCore.Messaging.Topic;

namespace EvteNex.DiffusionCore.Connection.Interfaces
{
    public interface IDiffusionClientEvents
    {
        event EventHandler<MessageEventArgs<TopicMessageImpl>> TopicMessageReceived;

        event EventHandler<MessageEventArgs<TopicStatusMessage>> TopicStatusChanged;

        event EventHandler<MessageEventArgs<ClientPingMessageImpl>> ServerPingReceived;

        event EventHandler<MessageEventArgs<ServerPingMessageImpl>> PingResponseReceived;

        event EventHandler<MessageEventArgs<CredentialsRejectedMessage>> CredentialsRejectedReceived;

        event EventHandler<ServerClosedEventArgs> DiffusionServerConnectionAttemptFailed;

        event EventHandler<MessageEventArgs<TopicMessageImpl>> DiffusionServerConnected;

        event EventHandler<ServerClosedEventArgs> DiffusionServerDisconnected;

        event EventHandler<ServerRejectedCredentialsEventArgs> DiffusionServerCredentialsRejected;

        /// <summary>
        /// Both acknowledgement events use the same argument type, so a handler can only tell the
        /// outcome by which event was raised.
        /// </summary>
        event EventHandler<MessageEventArgs<TopicMessageImpl>> MessageAcknowledged;

        event EventHandler<MessageEventArgs<TopicMessageImpl>> MessageNotAcknowledged;

    }
}
