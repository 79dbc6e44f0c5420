/*
 * Callback given only the name of a deleted topic, not the topic object.
 */
namespace EvteNex.DiffusionCore.Messaging.Topic
{
    public interface ITopicDeletionListener
    {
        void TopicDeleted(string topicName);
    }
}
