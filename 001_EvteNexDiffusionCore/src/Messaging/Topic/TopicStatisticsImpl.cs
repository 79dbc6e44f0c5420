#region

using EvteNex.DiffusionCore.Messaging.Statistics;

#endregion

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    /// <summary>
    ///   Class maintaining statistics for one topic in a Diffusion server.  This is an internal class.
    /// </summary>
    public class TopicStatisticsImpl : StatisticsImpl, ITopicStatistics {
        /// <summary>
        ///   The total number of subscribers to the topic
        /// </summary>
        public long TotalNumberOfSubscribers { get; private set; }


        readonly MessageStatisticsImpl theOutboundMessageStats = new MessageStatisticsImpl();

        /// <summary>
        ///   Constructor
        /// </summary>
        public TopicStatisticsImpl()
        {
            // Timing starts when the statistics object is created.
            StartTiming();
        }

        public void LogOutboundMessage(ITopicMessage message, int numberOfTimesSent)
        {
            theOutboundMessageStats.LogMessage(message, numberOfTimesSent);
        }

        public void SubscriberAdded()
        {
            // Never decremented; this is a running count of subscriptions added, not the current
            // number of subscribers.
            ++TotalNumberOfSubscribers;
        }

        public IMessageStatistics OutboundMessageStatistics { get { return theOutboundMessageStats; } }
    }
}
