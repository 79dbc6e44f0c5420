/*
 * Builds and parses load messages for command topics, which carry three fixed headers: the topic,
 * a command category and a command type. The category is compared with the string codes in the
 * category fields to answer the service, paged and notify load queries. Headers read from a buffer
 * fill CommandCategory and CommandType before the base class resolves the topic header. Duplicates
 * are rebuilt from the topic, the category, the type, the current capacity and the topic number.
 */
using System.Collections.Generic;

using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionCore.Buffering.Service;

namespace EvteNex.DiffusionCore.Messaging
{
    [System.Serializable]
    public class CommandLoadMessage : TopicLoadMessage
    {
        public string CommandCategory { get; set; }

        public string CommandType { get; set; }

        public string serviceCategory = "0";
        public string pagedCategory = "1";
        public string remoteCategory = "2";
        public string notifyCategory = "3";

        public CommandLoadMessage(ByteBuffer buffer, TopicAliasMap topicAliasMap)
            : base(buffer, topicAliasMap)
        {
        }

        public CommandLoadMessage(IExternalMessage message)
            : base(message)
        {
        }

        /// <summary>
        /// The capacity adds type.Length + 1 bytes to the size worked out for the topic and the
        /// requested body, then the topic, category and type become the fixed headers.
        /// </summary>
        public CommandLoadMessage(string topic, string category, string type, int capacity)
            : base(DiffusionMessageType.CommandLoad, MessageUtils.CalculateMessageCapacity(topic, capacity) + (type.Length + 1), null, topic, category, type)
        {
            CommandCategory = category;
            CommandType = type;
        }

        public override bool IsServiceLoad
        {
            // The comparison is called on the code rather than on CommandCategory, so a null
            // category gives false here.
            get { return serviceCategory.Equals(CommandCategory); }
        }

        public override bool IsPagedLoad
        {
            get
            {
                // Called on CommandCategory, so the category must be set before this is read; the
                // setter only stores to the base property and does not change what the getter
                // returns.
                return CommandCategory.Equals(pagedCategory);
            }
            set
            {
                base.IsPagedLoad = value;
            }
        }

        public override bool IsTopicNotifyLoad
        {
            get
            {
                return CommandCategory.Equals(notifyCategory);
            }
            set
            {
                base.IsTopicNotifyLoad = value;
            }
        }

        protected override int GetNumberOfFixedHeaders()
        {
            // The topic, the category and the type.
            return 3;
        }

        protected override void ApplyFixedHeaders(List<string> headers, IMessageHeaderTransformer headerTransformer)
        {
            CommandCategory = headers[1];
            CommandType = headers[2];
            // The category and type are taken first; the base call then resolves headers[0] as the
            // topic header.
            base.ApplyFixedHeaders(headers, headerTransformer);
        }

        public override TopicMessageImpl CreateDuplicateMessage(TopicAliasMap topicAliasMap)
        {
            // The duplicate has no body; Duplicate in TopicMessageImpl copies the headers and body
            // afterwards.
            var duplicate = new CommandLoadMessage(TopicName, CommandCategory, CommandType, Capacity());
            duplicate.TopicNumber = TopicNumber;
            return duplicate;
        }
    }
}
