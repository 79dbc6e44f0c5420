/*
 * Creates outgoing topic messages: load and delta messages with an optional capacity, a fragmented
 * delta variant, and fetch requests that wrap a single topic name in a topic set with the caller's
 * headers.
 */
using System.Collections.Generic;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Messaging.Topic;
using System;
using EvteNex.DiffusionCore.Messaging.Fragmentation;

namespace EvteNex.DiffusionCore.Messaging
{
    public static class MessageFactory
    {
        public static ITopicMessage CreateLoadMessage(string topic, int capacity = 0)
        {
            return new TopicLoadMessage(topic, capacity);
        }

        public static ITopicMessage CreateDeltaMessage(string topic, int capacity = 0)
        {
            return new DeltaMessage(topic, capacity);
        }

        [Obsolete("This method will be removed in future versions. There is no replacement available.", false)]
        public static ITopicMessage CreateDeltaMessageFragmented(string topic, int fragmentSize)
        {
            // The fragment size doubles as the initial capacity, and the type is replaced after
            // construction; the cast holds because DeltaMessage is a MessageImpl, as the client
            // parser also relies on.
            ITopicMessage message = new DeltaMessage(topic, fragmentSize);
            ((MessageImpl) message).MessageType = DiffusionMessageType.DeltaFragmented;
            message.FragmentSize = fragmentSize;
            return message;
        }

        public static FetchMessage CreateFetchMessage(string topic, List<string> headers)
        {
            return new FetchMessage(new TopicSet(topic), headers);
        }

    }
}
