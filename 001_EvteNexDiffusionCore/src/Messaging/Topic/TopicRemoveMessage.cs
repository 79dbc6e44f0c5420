/*
 * A topic-control message whose type is always TopicRemove. Each constructor passes one topic
 * source (a string, a sequence of names, a buffer or a topic set) straight to the base class.
 */
using System;
using System.Collections.Generic;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    public class TopicRemoveMessage : TopicControlMessage
    {
        public TopicRemoveMessage(String topics) : base(DiffusionMessageType.TopicRemove, topics)
        {
        }

        public TopicRemoveMessage(IEnumerable<String> topics): base(DiffusionMessageType.TopicRemove, topics)
        {
        }

        public TopicRemoveMessage(ByteBuffer buffer) : base(DiffusionMessageType.TopicRemove, buffer)
        {
        }

        public TopicRemoveMessage(TopicSet topics): base(DiffusionMessageType.TopicRemove, topics)
        {
        }
    }
}
