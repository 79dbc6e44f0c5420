/*
 * Control message reporting the status of a topic through two fixed headers: the topic name with
 * any alias appended, and the status text. The outbound constructor takes the alias from the
 * static TopicAliasing map, and ApplyFixedHeaders reverses this by splitting the first header at
 * the alias prefix. It returns true only from IsTopicStatus and reports a capacity of 0.
 */
using System;
using System.Collections.Generic;

using EvteNex.DiffusionCore.Buffering.Service;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Messaging.Enums;
using EvteNex.DiffusionCore.Messaging.Topic;

using Buffering = EvteNex.DiffusionCore.Buffering;

namespace EvteNex.DiffusionCore.Messaging
{
    public class TopicStatusMessage : ControlMessage
    {
        public string TopicName { get; private set; }
        public string TopicAlias { get; private set; }

        public TopicStatus Status { get; private set; }

        public TopicStatusMessage(Buffering::ByteBuffer buffer)
            : base(DiffusionMessageType.TopicStatus, buffer)
        {
        }

        public TopicStatusMessage(string topic, TopicStatus status)
            : base(DiffusionMessageType.TopicStatus)
        {
            TopicName = topic;
            // Null when TopicAliasing has no alias for the topic, for example a name of 4
            // characters or fewer.
            TopicAlias = EvteNex.DiffusionCore.Messaging.Topic.TopicAliasing.GetAlias(topic);
            Status = status;
            SetFixedHeaders(EvteNex.DiffusionCore.Messaging.Topic.TopicAliasing.GetTopicLoadHeaderValue(topic),status.ToString());
        }

        protected override void ApplyFixedHeaders(List<string> headers, IMessageHeaderTransformer headerTransformer)
        {
            string topicFull = headers[0];
            string statusString = headers[1];

            // Only the R status text is recognised and mapped to TopicRemoved; any other text
            // leaves Status at its current value.
            if (statusString.Equals(TopicStatus.R.ToString()))
            {
                Status = TopicStatus.TopicRemoved;
            }

            // Ordinal search for the first prefix character. For example, a header made of a name
            // followed by an alias starting with "!" splits into TopicName, the part before "!",
            // and TopicAlias, the rest with the prefix included.
            int indexOfAlias = topicFull.IndexOf(Topic.TopicAliasing.aliasPrefix,StringComparison.Ordinal);
            if (indexOfAlias < 0)
            {
                TopicName = topicFull;
                TopicAlias = null;
            }
            else
            {
                TopicName = topicFull.Substring(0, indexOfAlias);
                TopicAlias = topicFull.Substring(indexOfAlias);
            }
        }

        protected override int GetNumberOfFixedHeaders()
        {
            // Two headers, topic then status, in the order the outbound constructor writes them.
            return 2;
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
            return true;
        }

        [Obsolete("This method will be removed in future versions. " +
            "There is no replacement available.", false)]
        public override bool IsCancelFragments()
        {
            return false;
        }

        public override int Capacity()
        {
            return 0;
        }
    }
}
