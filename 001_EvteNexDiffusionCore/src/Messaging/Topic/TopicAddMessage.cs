/*
 * Topic control message of type TopicAdd. Each constructor passes the topics, given as one string,
 * a sequence, a TopicSet or an encoded buffer, to TopicControlMessage, which builds or decodes the
 * single topic header.
 */
using System.Collections.Generic;
using EvteNex.DiffusionCore.Buffering;

using EvteNex.DiffusionCore.Enums;

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    /// <summary>
    /// Topic add control message
    /// </summary>
    public class TopicAddMessage : TopicControlMessage
    {
        public TopicAddMessage(string topics) : base(DiffusionMessageType.TopicAdd, topics)
        {
        }

        public TopicAddMessage(IEnumerable<string> topics) :
            base(DiffusionMessageType.TopicAdd, topics)
        {
        }

        public TopicAddMessage(ByteBuffer buffer) : base(DiffusionMessageType.TopicAdd, buffer)
        {
        }

        public TopicAddMessage(TopicSet topics) : base(DiffusionMessageType.TopicAdd, topics)
        {
        }
    }
}
