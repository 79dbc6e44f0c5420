/*
 * Ties one topic to one client, with a closed flag and start time and uptime.
 */
namespace EvteNex.DiffusionCore.Messaging.Topic
{
    public interface ISubscription
    {
        ITopic Topic { get; }

        ITopicClient Client { get; }

        bool IsClosed { get; }

        long StartTimeMillis { get; }

        long UptimeMillis { get; }

        string Uptime { get; }
    }
}
