/*
 * Adds a total subscriber count and outbound message statistics to the base uptime statistics.
 */
using EvteNex.DiffusionCore.Messaging.Statistics;

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    public interface ITopicStatistics : IStatistics
    {
        long TotalNumberOfSubscribers { get; }

        IMessageStatistics OutboundMessageStatistics { get; }
    }
}
