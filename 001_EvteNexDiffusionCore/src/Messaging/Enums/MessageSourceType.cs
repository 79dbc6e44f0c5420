/*
 * Tells where a message came from, with TopicClient 0, EventPublisher 1 and Server 2.
 */
namespace EvteNex.DiffusionCore.Messaging.Enums
{
    public enum MessageSourceType
    {
        TopicClient,

        EventPublisher,

        Server,
    }
}
