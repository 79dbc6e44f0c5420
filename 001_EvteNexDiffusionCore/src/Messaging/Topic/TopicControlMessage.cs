/*
 * Base control message for adding or removing topics, carrying a TopicSet in one fixed header. The
 * outbound constructors build the TopicSet and its header string from one topic string, a sequence
 * of names or an existing set. The buffer constructor leaves the set to ApplyFixedHeaders, which
 * rebuilds it from the first header. IsAdd and IsRemove depend on the message type, and every
 * other message-kind check returns false.
 */
using System;
using System.Collections.Generic;
using System.Text;

using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Messaging;

using Buffering = EvteNex.DiffusionCore.Buffering;

using Enums = EvteNex.DiffusionCore.Enums;

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    public class TopicControlMessage : ControlMessage
    {
        public bool IsAdd
        {
            get { return MessageType == Enums::DiffusionMessageType.TopicAdd; }
        }
        
        public bool IsRemove
        {
            get { return MessageType == Enums::DiffusionMessageType.TopicRemove; }
        }

        public TopicSet TopicSet { get; private set; }

        public TopicControlMessage(Enums::DiffusionMessageType type, TopicSet topics)
            : base(type)
        {
            TopicSet = topics;
            SetFixedHeaders(TopicSet.ToString());
        }

        public TopicControlMessage(Enums::DiffusionMessageType type, string topics)
            : base(type)
        {
            // The whole string becomes a single entry handed to TopicSet, while the header is the
            // string as given.
            TopicSet = new TopicSet(new string[]{topics});
            SetFixedHeaders(topics);
        }

        public TopicControlMessage(Enums::DiffusionMessageType type, IEnumerable<string> topics) 
            : base(type)
        {
            var builder = new StringBuilder();
            var needsDelimiter = false;
            // Names are joined with TopicSet.delimiter, so a, b and c become a, delimiter, b,
            // delimiter, c; an empty sequence yields an empty header.
            foreach (var topic in topics)
            {
                if (needsDelimiter)
                {
                    builder.Append(TopicSet.delimiter);
                }
                builder.Append(topic);
                needsDelimiter = true;
            }

            TopicSet = new TopicSet(builder.ToString());
            SetFixedHeaders(builder.ToString());

        }

        public TopicControlMessage(Enums::DiffusionMessageType type, Buffering::ByteBuffer buffer)
            : base(type, buffer)
        {
        }

        protected override int GetNumberOfFixedHeaders()
        {
            // One fixed header, the topic set string, matches the single value that
            // SetFixedHeaders receives in each outbound constructor.
            return 1;
        }

        protected override void ApplyFixedHeaders(List<string> headers, Buffering.Service.IMessageHeaderTransformer headerTransformer)
        {
            // Replaces any existing TopicSet; because only one header is expected, headers[0]
            // holds the whole set.
            TopicSet = new TopicSet(headers[0]);
        }

        public override bool IsServerPingMessage()
        {
            return false;
        }

        public override bool IsCredentialsRejectedMessage()
        {
            return false;
        }

        public override bool IsCredentialsMessage()
        {
            return false;
        }

        public override bool IsClientTopicMessage()
        {
            return false;
        }


        public override bool IsPingMessage()
        {
            return false;
        }

        public override bool IsAbortNotification()
        {
            return false;
        }


        public override bool IsAckMessage()
        {
            return false;
        }

        public override bool IsFetchRequest()
        {
            return false;
        }

        public override bool IsTopicStatus()
        {
            return false;
        }

        [Obsolete("This method will be removed in future versions. " +
            "There is no replacement available.", false)]
        public override bool IsCancelFragments()
        {
            return false;
        }
    }
}
