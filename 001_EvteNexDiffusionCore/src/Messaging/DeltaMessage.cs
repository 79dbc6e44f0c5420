/*
 * Builds and parses topic messages of type Delta with topic-alias handling. When a header is
 * built, SetTopicHeader writes a topic's alias, taken from the given alias map or from the static
 * TopicAliasing, in place of the topic name. When a message is read, ApplyFixedHeaders turns an
 * alias header back into a topic name, or rewrites a plain name header to its alias, and then
 * stores the name. Duplicates keep the capacity (or fragment size) and the ACK request, but not
 * the body.
 */
using System;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Logging;
using EvteNex.DiffusionCore.Messaging.Fragmentation;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionCore.Buffering.Service;

namespace EvteNex.DiffusionCore.Messaging
{
    [Serializable]
    public class DeltaMessage : TopicMessageImpl
    {
        public DeltaMessage(string topic, int capacity)
            : base(DiffusionMessageType.Delta, MessageUtils.CalculateMessageCapacity(topic, capacity), null, topic)
        {
        }

        /// <summary>
        /// The message type is read from the buffer, so this also builds fragmented and ACK
        /// variants.
        /// </summary>
        public DeltaMessage(ByteBuffer buffer, TopicAliasMap topicAliasMap)
            : base(MessageUtils.GetMessageType(buffer), buffer, topicAliasMap)
        {
        }

        public DeltaMessage(string topic, int capacity, TopicAliasMap topicAliasMap, bool setLengthOnWrite = true)
            : base(DiffusionMessageType.Delta, topic, capacity, topicAliasMap)
        {
        }

        public DeltaMessage(String topic, DataMessageImpl message)
            : base(DiffusionMessageType.Delta, topic, message)
        {
        }

        /// <summary>
        /// Created with the default capacity and no alias map, so the alias is looked up in
        /// TopicAliasing.
        /// </summary>
        public DeltaMessage(string topic)
            : base(DiffusionMessageType.Delta, topic, (TopicAliasMap) null)
        {
        }

        public DeltaMessage(IExternalMessage message)
            : base(message)
        {
        }

        public DeltaMessage(DiffusionMessageType type, int capacity, TopicAliasMap topicAliasMap, params string[] headers) :
            base(type, capacity, topicAliasMap, headers)
        {
        }

        protected override void SetTopicHeader(string topic, TopicAliasMap topicAliasMap)
        {
            string header = topic;

            // A given map is used first; otherwise the static TopicAliasing lookup is used.
            string alias = topicAliasMap != null
                               ? topicAliasMap.GetAlias(topic)
                               : TopicAliasing.GetAlias(topic);
            // A topic with no alias keeps its full name as the header.
            if (alias != null)
            {
                header = alias;
            }

            base.SetTopicHeader(header, topicAliasMap);
        }

        protected override void ApplyFixedHeaders(System.Collections.Generic.List<string> headers, IMessageHeaderTransformer headerTransformer)
        {
            string header = headers[0];

            string topicName = null;
            // A header that starts with the alias prefix is an alias and has to be resolved to a
            // name.
            if (header.StartsWith(TopicAliasing.aliasPrefix))
            {
                if (headerTransformer != null)
                {
                    // A transformer that is not a TopicAliasMap leaves topicName null, which leads
                    // to the exception below.
                    var aliasMap = headerTransformer as TopicAliasMap;
                    if (aliasMap != null)
                    {
                        topicName = aliasMap.GetTopicName(header);
                    }
                    try
                    {
                        // The header is rewritten to the static alias, or to the resolved name if
                        // there is none. Failures here are logged and do not stop parsing.
                        string alias = TopicAliasing.GetAlias(topicName);
                        header = alias ?? topicName;
                        headers[0] = header;
                    }
                    catch (Exception de)
                    {
                        LogService.Error("Problem determining topic name: " + de);
                    }
                }
                else
                {
                    // With no transformer, only the static TopicAliasing table is searched.
                    topicName = TopicAliasing.GetTopicName(header);
                }
                // An alias that no lookup can resolve is rejected with a
                // DiffusionMessageException.
                if (topicName == null)
                {
                    throw new DiffusionMessageException("Message received with unknown topic alias: " + headers[0]);
                }
            }
            else
            {
                // A plain header is already the topic name; headers[0] is switched to its alias if
                // one is registered.
                topicName = header;

                // Replace with its alias if it has one.
                string alias = TopicAliasing.GetAlias(topicName);
                if (alias != null)
                {
                    headers[0] = alias;
                }
            }
            SetTopicName(topicName);
        }

        public override TopicMessageImpl CreateDuplicateMessage(TopicAliasMap topicAliasMap)
        {
            // Fragmented types take FragmentSize as the capacity, and others take the current
            // Capacity(). Fragment sets a fragmented type before calling this method, so each
            // fragment is sized to FragmentSize.
            TopicMessageImpl duplicate =
                FragmentedMessageHelper.IsFragmentedType(MessageType)
                    ? new DeltaMessage(TopicName, FragmentSize, topicAliasMap, true)
                    : new DeltaMessage(TopicName, Capacity(), topicAliasMap, true);
            // SetAckRequired gives the duplicate a new ACK id from ServerAckManager rather than
            // the original's id.
            if (AckRequired)
            {
                duplicate.SetAckRequired();
                duplicate.AckTimeout = AckTimeout;
            }
            return duplicate;
        }

        public override bool IsDelta
        {
            get { return true; }
        }
    }
}
