/*
 * Callback pair telling whether a topic message was acknowledged, each receiving the message
 * itself.
 */
using EvteNex.DiffusionCore.Messaging.Topic;

namespace EvteNex.DiffusionCore.Messaging.Ack
{
    public interface IServerAckListener
    {
        void MessageAcknowledged (ITopicMessage message);

        void MessageNotAcknowledged(ITopicMessage message);
    }
}
