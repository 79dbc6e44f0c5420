/*
 * Loads a topic for a client through the given provider, returning a bool.
 */
namespace EvteNex.DiffusionCore.Messaging.Topic
{
    public interface ITopicLoader
    {
        bool Load(ITopicProvider provider, ITopicClient client, ITopic topic);
    }
}
