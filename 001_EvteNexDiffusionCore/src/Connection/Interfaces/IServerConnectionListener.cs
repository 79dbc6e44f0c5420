using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Enums;
using EvteNex.DiffusionCore.Messaging.Topic;

namespace EvteNex.DiffusionCore.Connection.Interfaces
{
    /// <summary>
    /// Interface for clients to receive information about important socket level events. 
    /// </summary>
    public interface IServerConnectionListener
    {
        /// <summary>
        /// The connector has successfully connected to the server.
        /// </summary>
        /// <param name="connector">The client connector.</param>
        void ServerConnected (IDiffusionClientConnector connector);
        
        /// <summary>
        /// There was an error trying to connect to the server.
        /// </summary>
        /// <param name="connector">The client connector.</param>
        /// <param name="args">Socket level details about why the connection attempt failed. </param>
        void ServerConnectionAttemptFailed (IDiffusionClientConnector connector, ServerClosedEventArgs args);

        /// <summary>
        /// The topic status for the given topic has been changed.
        /// </summary>
        /// <param name="connector">The client connector.</param>
        /// <param name="topicName">The topic name.</param>
        /// <param name="statusType">The new topic status.</param>
        void ServerTopicStatusChanged (IDiffusionClientConnector connector, string topicName, TopicStatus statusType);

        /// <summary>
        /// The client has sent invalid credentials to the server.
        /// </summary>
        /// <param name="connector">The client connector.</param>
        /// <param name="credentials">The credentials supplied.</param>
        void ServerRejectedCredentials(IDiffusionClientConnector connector, Credentials credentials);

        /// <summary>
        /// The client has been disconnected from the server.
        /// </summary>
        /// <param name="connector">The client connector.</param>
        /// <param name="args">Socket level details regarding why the connection was lost.</param>
        void ServerDisconnected (IDiffusionClientConnector connector, ServerClosedEventArgs args);
    }
}
