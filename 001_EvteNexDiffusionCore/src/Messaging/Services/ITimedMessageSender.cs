/*
 * Sends a topic message, with a separate method for sending a fetch message.
 */
using EvteNex.DiffusionCore.Messaging.Topic;

namespace EvteNex.DiffusionCore.Messaging.Services
{
    public interface ITimedMessageSender
    {
        void ApiDoSendMessage(ITopicMessage message);
        void ApiSendFetchMessage (FetchMessage message);
    }
}
