/*
 * Unpacks a MessageImpl from a ByteBuffer, resolving topics through the given TopicAliasMap.
 */
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Messaging.Topic;

namespace EvteNex.DiffusionCore.Messaging
{
    public interface IMessageParser
    {
        MessageImpl Unpack (ByteBuffer buffer, TopicAliasMap topicAliasMap);
    }
}
