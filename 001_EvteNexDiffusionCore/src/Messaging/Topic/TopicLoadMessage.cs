/*
 * Builds and parses topic load messages, which count as control messages. The incoming topic
 * header can hold the topic name followed by its alias. ApplyFixedHeaders splits such a header at
 * the alias prefix, records the pairing in a TopicAliasMap transformer, and stores the bare name.
 * Outgoing topic headers pass through TopicAliasing.GetTopicLoadHeaderValue before they are
 * stored. Duplicates keep the capacity (or fragment size) and the ACK request, but not the body.
 */
using System;
using System.Collections.Generic;

using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Logging;
using EvteNex.DiffusionCore.Messaging.Fragmentation;
using EvteNex.DiffusionCore.Buffering.Service;

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    [Serializable]
    public class TopicLoadMessage : TopicMessageImpl
    {
        public TopicLoadMessage(string topic, int capacity, TopicAliasMap topicAliasMap)
            : base(DiffusionMessageType.Load, topic, capacity, topicAliasMap)
        {
        }

        public TopicLoadMessage(DiffusionMessageType type, int capacity, TopicAliasMap topicAliasMap, params string[] headers) :
            base(type, capacity, topicAliasMap, headers)
        {
        }

        public TopicLoadMessage(IExternalMessage message)
            : base(message)
        {
        }

        /// <summary>
        /// Chains with a null alias map; a capacity of 0 is passed on as given.
        /// </summary>
        public TopicLoadMessage(string topic, int capacity = 0)
            : this(topic, capacity, null)
        {
        }

        /// <summary>
        /// Used for buffer conversion.
        /// </summary>
        /// <param name="buffer">The buffer to convert.</param>
        /// <param name="topicAliasMap">The topic transformer to use, if any.</param>
        public TopicLoadMessage(ByteBuffer buffer, IMessageHeaderTransformer topicAliasMap)
            : base(MessageUtils.GetMessageType(buffer), buffer, topicAliasMap)
        {
        }

        public TopicLoadMessage(string topic, DataMessageImpl message)
            : base(DiffusionMessageType.Load, topic, message)
        {
        }

        protected override void SetFixedHeaders(params string[] headers)
        {
            // Changes the caller's array in place before the base class stores it.
            headers[0] = TopicAliasing.GetTopicLoadHeaderValue(headers[0]);
            base.SetFixedHeaders(headers);
        }

        protected override void ApplyFixedHeaders(List<string> headers, IMessageHeaderTransformer headerTransformer)
        {
            string topicName;
            string header = headers[0];
            // An ordinal search; if the header is the name N directly followed by the prefix and
            // the rest, N becomes the topic name and the alias keeps the prefix.
            int index = header.IndexOf(TopicAliasing.aliasPrefix, StringComparison.Ordinal);
            if (index == -1)
            {
                topicName = header;
            }
            else
            {
                topicName = header.Substring(0, index);
                string alias = header.Substring(index);

                // Only a TopicAliasMap transformer records the mapping; with any other
                // transformer, or none, the alias is dropped.
                if (headerTransformer != null)
                {
                    var aliasMap = headerTransformer as TopicAliasMap;
                    if (aliasMap != null)
                    {
                        try
                        {
                            LogService.Info(String.Format("Mapping topic {0} to alias {1}", topicName, alias));
                            aliasMap.Map(topicName, alias);
                        }
                        catch (Exception)
                        {
                            // Any failure to map is rethrown as a DiffusionMessageException, and
                            // the cause is not kept.
                            throw new DiffusionMessageException("Invalid topic header");
                        }
                    }
                }
                // The combined name-and-alias header is replaced with the value built from the
                // bare name.
                headers[0] = TopicAliasing.GetTopicLoadHeaderValue(topicName);
            }
            SetTopicName(topicName);
        }

        public override Boolean IsControlMessage()
        {
            return true;
        }

        public override TopicMessageImpl CreateDuplicateMessage(TopicAliasMap topicAliasMap)
        {
            // The duplicate is built without an alias map, whatever is passed in; fragmented types
            // use FragmentSize as the capacity.
            TopicMessageImpl duplicate =
                FragmentedMessageHelper.IsFragmentedType(MessageType)
                    ? new TopicLoadMessage(TopicName, FragmentSize)
                    : new TopicLoadMessage(TopicName, Capacity());
            if (AckRequired)
            {
                // Setting AckRequired to true calls SetAckRequired, so the duplicate gets a new
                // ACK id.
                duplicate.AckRequired = true;
                duplicate.AckTimeout = AckTimeout;
            }
            return duplicate;
        }

        public override bool IsTopicLoad
        {
            get { return true; }
        }
    }
}
