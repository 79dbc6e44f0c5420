using System.Collections.Concurrent;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionCore.Messaging;

namespace EvteNex.DiffusionCore.Connection.Interfaces
{
    /// <summary>
    /// One raise method for each server event. Each takes the connector that saw the event, so a
    /// single handler can serve several connectors.
    /// </summary>
    public interface IDiffusionClientEventMethods
    {
        /// <summary>
        /// Notifies the Connection that a Server Ping has been received.
        /// </summary>
        /// <param name="message">The <see cref="ClientPingMessage"/>.</param>
        void RaiseServerPingReceivedEvent
        (
            Messaging.MessageImpl message,
            IDiffusionClientConnector connector
        );

        /// <summary>
        /// Notifies the Connection that a Server Ping response has been received.
        /// </summary>
        /// <param name="message">The <see cref="ServerPingResponseMessage"/>.</param>
        void RaisePingResponseReceivedEvent
        (
            Messaging.MessageImpl message,
            IDiffusionClientConnector connector
        );

        /// <summary>
        /// Notifies the connector that the Server has responded with an error message and closed the connection.
        /// </summary>
        /// <param name="message">The <see cref="ErrorMessage"/>.</param>
        void RaiseCredentialsRejectedEvent
        (
            Messaging.MessageImpl message,
            IDiffusionClientConnector connector
        );

        /// <summary>
        /// Notifies the Connection that a topic message has been received.
        /// </summary>
        /// <param name="message">The <see cref="TopicMessageImpl"/>.</param>
        void RaiseTopicMessageReceivedEvent
        (
            Messaging.Topic.TopicMessageImpl message,
            IDiffusionClientConnector connector
        );

         /// <summary>
        /// Notifies the connector that the Server has sent us a Topic Status event.
        /// </summary>
        /// <param name="message">The <see cref="TopicStatusMessage"/>.</param>
        void RaiseTopicStatusChangedEvent
        (
            Messaging.TopicStatusMessage message,
            IDiffusionClientConnector connector
        );

        /// <summary>
        /// Notifies the Connection that a TCP/IP connection to the <see cref="DiffusionClient.Messaging.Server.EndPoint"/> 
        /// has been successfully opened.
        /// </summary>
        void RaiseServerConnectedEvent
        (
            IDiffusionClientConnector connector
        );

        /// <summary>
        /// Notifies the Connection that a TCP/IP connection to the <see cref="DiffusionClient.Messaging.Server.EndPoint"/> has failed.
        /// </summary>
        /// <param name="args">The <see cref="ServerClosedEventArgs"/> describing why the connection failed.</param>
        void RaiseServerConnectionAttemptFailedEvent
        (
            Messaging.ServerClosedEventArgs args,
            IDiffusionClientConnector connector
        );

        /// <summary>
        /// Notifies the Connection that a TCP/IP connection to the <see cref="DiffusionClient.Messaging.Server.EndPoint"/>
        /// has been closed.
        /// </summary>
        /// <param name="args">The <see cref="ServerClosedEventArgs"/> describing why the connection was closed.</param>
        void RaiseServerDisconnectedEvent
        (
            Messaging.ServerClosedEventArgs args,
            IDiffusionClientConnector connector
        );

        /// <summary>
        /// Notifies that the server has sent an 'authentication required' response and the client has responded with 
        /// invalid <see cref="Credentials"/> (id est, the Connection may then present new <see cref="Credentials"/> if available).
        /// </summary>
        /// <param name="credentials">The submitted <see cref="Credentials"/>.</param>
        void RaiseServerRejectedCredentialsEvent
        (
            Credentials credentials,
            IDiffusionClientConnector connector
        );

        /// <summary>
        /// Notifies the Connection that the <see cref="TopicMessageImpl">Acknowledgement</see> was delivered.
        /// </summary>
        /// <param name="message">The <see cref="TopicMessageImpl">Acknowledgement</see> that
        /// was delivered.</param>
        void RaiseMessageAcknowledgedEvent
        (
            Messaging.Topic.TopicMessageImpl message,
            IDiffusionClientConnector connector
        );

        /// <summary>
        /// Notifies the Connection that the server has not acknowledged receipt of the
        /// <see cref="TopicMessageImpl">TopicMessage</see> yet.
        /// </summary>
        /// <param name="message">The <see cref="TopicMessageImpl">TopicMessage</see> that was not acknowledged.</param>
        void RaiseMessageNotAcknowledgedEvent
        (
            Messaging.Topic.TopicMessageImpl message,
            IDiffusionClientConnector connector
        );
    }
}
