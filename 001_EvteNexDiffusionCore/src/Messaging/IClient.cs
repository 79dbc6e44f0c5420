using EvteNex.DiffusionCore.Messaging.Enums;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionCore.Messaging.WhoIs;

namespace EvteNex.DiffusionCore.Messaging
{
    /// <summary>
    /// Client specific interface, extending <see cref="ITopicClient"/> with additional methods like connection statistics, queue management and throttling. 
    /// </summary>
    public interface IClient : ITopicClient
    {
        /// <summary>
        /// Start time and uptime are writable here, although IStatistics exposes them read-only.
        /// </summary>
        long StartTimeMillis { get; set; }

        /// <summary>
        /// Uptime in milliseconds. The Uptime property gives the same figure as text.
        /// </summary>
        long UptimeMillis { get; set; }

        string Uptime { get; }

        /// <summary>
        /// Message counters are typed int, so long-lived busy clients are bounded by int range.
        /// </summary>
        int NumberOfMessagesSent { get; set; }

        int NumberOfMessagesReceived { get; set; }

        /// <summary>
        /// Text form of the client's remote address.
        /// </summary>
        string RemoteAddress { get; }

        IWhoIsDetails WhoIsDetails { get; }

        /// <summary>
        /// Shows whether WhoIsDetails has been resolved for this client.
        /// </summary>
        bool IsResolved { get; }

        /// <summary>
        /// The reason the client was closed, taken from ClientCloseReason.
        /// </summary>
        ClientCloseReason CloseReason { get; }

        ISubscription Subscription { get; }

        /// <summary>
        /// Current queue size. LargestQueueSize records the peak reached and MaximumQueueSize the
        /// configured cap.
        /// </summary>
        int CurrentQueueSize { get; }

        int LargestQueueSize { get; }

        int MaximumQueueSize { get; }

        /// <summary>
        /// Set whether conflation should be active for the client. 
        /// </summary>
        /// <param name="conflate">If <code>true</code> conflation will be activated. If <code>false</code> conflation will be deactivated for this connection.</param>
        void SetConflation (bool conflate);
        
        /// <summary>
        ///  If <code>true</code>, conflation of topic messages for this client connection has been activated. If <code>false</code> conflation has been deactivated for this connection.
        ///  </summary>
        bool IsConflating { get; }

        /// <summary>
        /// Get the number of topic messages that have been conflated to the client since the last time this information has been reset.
        /// </summary>
        /// <param name="reset"></param>
        /// <returns></returns>
        long GetConflationCount (bool reset);

        /// <summary>
        /// The observable lower limit for message queue size.
        /// </summary>
        int LowerQueueNotificationThreshold { get; }

        /// <summary>
        /// The observable upper limit for message queue size.
        /// </summary>
        int UpperQueueNotificationThreshold { get; }

        /// <summary>
        /// Set the limits of the message queue observance range.
        /// 
        /// </summary>
        /// <param name="lower">The lower limit of the observable message queue size.</param>
        /// <param name="upper">The upper limit of the observable message queue size.</param>
        void SetQueueNotificationThresholds(int lower, int upper);

        /// <summary>
        /// An object which defines the mechanism under which messages are sent out to the client.
        /// </summary>
        /// <param name="type">The <see cref="ClientThrottlerType"/> of throttle which will be applied.</param>
        /// <param name="limit">The limit to enforce on the type of throttling.</param>
        /// <returns>The <see cref="IClientThrottler"/> instance.</returns>
        IClientThrottler Throttle(ClientThrottlerType type, int limit);

        /// <summary>
        /// If <code>true</code>, throttling for this client connection has been activated.
        /// </summary>
        bool IsThrottled { get; }
        
        /// <summary>
        /// Remove the client throttler.
        /// </summary>
        /// <returns><code>true</code> if the throttler was removed, <code>false</code> otherwise.</returns>
        bool RemoveThrottler();

        /// <summary>
        /// Getter and Setter for the client's credentials.
        /// </summary>
        Credentials Credentials { get; set; }

        /// <summary>
        /// Closes the client connection forcibly, invoking <see cref="IClient.CloseReason"/> with the <see cref="ClientCloseReason.Aborted"/> reason. 
        /// </summary>
        /// <returns>true if the connection was successfully aborted.</returns>
        bool Abort ();
    }
}
