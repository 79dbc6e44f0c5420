/*
 * Handles a topic message together with its source, returning a bool.
 */
namespace EvteNex.DiffusionCore.Messaging.Topic
{
    public interface ITopicListener
    {
        bool HandleTopicMessage(IMessageSource source, ITopicMessage message);
    }
}
