/*
 * Declares topic message creation, sending and subscription management on a connector; each
 * operation takes either a topic string or a TopicSet, or an explicit capacity.
 */
using EvteNex.DiffusionCore.Messaging.Topic;

namespace EvteNex.DiffusionCore.Connection
{
    /// <summary>
    /// Messaging operations available on a connector.
    /// </summary>
    public interface IDiffusionMessagingConnector
    {
        ITopicMessage CreateDeltaMessage(string topic);

        ITopicMessage CreateDeltaMessage(string topic, int capacity);

        ITopicMessage CreateLoadMessage(string topic);

        ITopicMessage CreateLoadMessage(string topic, int capacity);

        void Send(ITopicMessage message);

        /// <summary>
        /// With params, calling Subscribe() with no arguments passes an empty array.
        /// </summary>
        void Subscribe(params string[] topics);

        void Subscribe(TopicSet topics);

        void Unsubscribe(params string[] topics);

        void Unsubscribe(TopicSet topics);
    }
}
