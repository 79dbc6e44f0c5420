using System;

namespace EvteNex.DiffusionCore.Connection.Services
{
    /// <summary>
    /// Manages re-establishing a lost connection through the topic connector it exposes.
    /// </summary>
    public interface IDiffusionReconnector
    {
        /// <summary>
        /// The connector that reconnection acts on.
        /// </summary>
        IDiffusionTopicConnector TopicConnector { get; }

        /// <summary>
        /// Property which indicates whether or not the reconnector should attempt to reconnect when the connection to the server has been lost. 
        /// </summary>
        bool ShouldReconnect { get; set; }

        /// <summary>
        /// Property which specifies the maximum number of times to try and re-establish a connection.
        /// </summary>
        int ReconnectionAttempts { get; set; }

        /// <summary>
        /// Property which specifies the length of time, in milliseconds, to wait between reconnection attempts.
        /// </summary>
        int ReconnectionInterval { get; set; }
        /// <summary>
        /// Whether state is re-established after reconnecting, as Reconnect describes for topics.
        /// </summary>
        bool RestoreState { get; set;}

        /// <summary>
        /// Begins the reconnection process.
        /// </summary>
        void Connect();

        /// <summary>
        /// Resets the reconnection process. Disconnects from the server (if not already disconnected) and re-establishes the connection and any topics for this client.
        /// </summary>
        void Reconnect();
    }

    /// <summary>
    /// Lifecycle events of the reconnection process. Every event except OnConnect carries
    /// reconnection details.
    /// </summary>
    public interface IDiffusionReconnectorEvents
    {
        /// <summary>
        /// Carries only plain event data.
        /// </summary>
        event EventHandler<EventArgs> OnConnect;

        event EventHandler<DiffusionReconnectionEventArgs> Started;

        event EventHandler<DiffusionReconnectionEventArgs> Stopped;

        event EventHandler<DiffusionReconnectionEventArgs> Reconnecting;

        event EventHandler<DiffusionReconnectionEventArgs> Completed;

        /// <summary>
        /// Raised when reconnection is switched on or off.
        /// </summary>
        event EventHandler<DiffusionReconnectionEventArgs> EnabledChanged;
    }
}
