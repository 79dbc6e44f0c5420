/*
 * Callback receiving the ITopicData instance whose contents changed.
 */
namespace EvteNex.DiffusionCore.Messaging.Topic
{
    public interface ITopicDataListener
    {
        void TopicDataChanged(ITopicData data);
    }
}
