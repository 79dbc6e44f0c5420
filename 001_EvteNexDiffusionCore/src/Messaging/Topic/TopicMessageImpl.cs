/*
 * Base class for topic messages, adding the topic name, the ACK state and the obsolete
 * fragmentation support to DataMessageImpl's headers and body. Fixed header 0 is the topic or its
 * alias. Once an ACK is requested, header 1 holds the ACK id, and GetNumberOfFixedHeaders and
 * GetAckId read thisRequiresAck to allow for it. Subclasses supply CreateDuplicateMessage, which
 * Duplicate and Fragment call to get a new message of the same kind before they copy headers and
 * body into it. Constructors either build the topic header through the virtual SetTopicHeader or
 * parse headers from a buffer.
 */
using System;
using System.Collections.Generic;

using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Logging;
using EvteNex.DiffusionCore.Messaging.Ack;
using EvteNex.DiffusionCore.Messaging.Fragmentation;
using EvteNex.DiffusionCore.Buffering.Service;

namespace EvteNex.DiffusionCore.Messaging.Topic
{
    [Serializable]
    public abstract class TopicMessageImpl : DataMessageImpl, ITopicMessage
    {
        /// <summary>
        /// Set only through SetAckRequired and the AckRequired setter; it controls the fixed-header
        /// count and GetAckId.
        /// </summary>
        private bool thisRequiresAck;

        public abstract TopicMessageImpl CreateDuplicateMessage(TopicAliasMap topicAliasMap);

        public int TopicNumber { get; set; }

        public virtual string AckId
        {
            // Returns the second fixed header whenever there is one, whether or not an ACK was
            // requested; the setter discards its value.
            get { return FixedHeaders.Count > 1 ? FixedHeaders[1] : String.Empty; }
            // ReSharper disable ValueParameterNotUsed - Overriding base behaviour
            set { }
            // ReSharper restore ValueParameterNotUsed
        }

        public bool IsAckPending
        {
            // Pending for as long as PendingAckId is not null.
            get { return PendingAckId != null; }
        }

        public long AckTimeout { get; set; }

        public virtual bool IsCommand { get; set; }

        public virtual bool IsServiceLoad { get; set; }

        public virtual bool IsPagedLoad { get; set; }

        public virtual bool IsTopicNotifyLoad { get; set; }

        public string PendingAckId { get; set; }

        protected TopicMessageImpl(IExternalMessage message)
            : base(message)
        {
        }

        protected TopicMessageImpl(DiffusionMessageType type, TopicMessageImpl message, List<string> additionalHeaders)
            : this(type, message.TopicName, (TopicAliasMap) null)
        {
            List<string> headers;
            // With extra headers, a new list is built from the source headers plus the extras;
            // otherwise the list from GetHeaders goes straight to SetHeaders.
            if (additionalHeaders != null && additionalHeaders.Count > 0)
            {
                headers = new List<string>(message.GetHeaders());
                headers.AddRange(additionalHeaders);
            }
            else
            {
                headers = message.GetHeaders();
            }

            SetHeaders(headers);

            // The body is copied after the headers, which replace the topic header set by the
            // chained constructor.
            SetBodyFromMessage(message);
        }

        protected TopicMessageImpl(DiffusionMessageType type, int capacity, TopicAliasMap topicAliasMap,
                                   params string[] headers)
            : base(type, capacity)
        {
            // headers[0] must be the topic; all of the headers are then set as fixed headers
            // through the given alias map.
            TopicName = headers[0];
            SetFixedHeaders(topicAliasMap, headers);
        }

        protected TopicMessageImpl(DiffusionMessageType type, string topic, int capacity, TopicAliasMap topicAliasMap)
            : base(type, capacity)
        {
            // TopicName is set before SetTopicHeader, which is virtual, so any override runs
            // before the subclass constructor body.
            TopicName = topic;
            SetTopicHeader(topic, topicAliasMap);
        }

        protected TopicMessageImpl(DiffusionMessageType type, string topic, TopicAliasMap topicAliasMap)
            : base(type)
        {
            TopicName = topic;
            SetTopicHeader(topic, topicAliasMap);
        }

        protected TopicMessageImpl(DiffusionMessageType type, ByteBuffer buffer, IMessageHeaderTransformer topicAliasMap)
            : base(type, buffer, topicAliasMap)
        {
        }

        /// <summary>
        /// Reads a message whose topic header is taken as it stands, with no alias lookup.
        /// </summary>
        protected TopicMessageImpl(DiffusionMessageType type, ByteBuffer buffer)
            : this(type, buffer, null)
        {
        }

        protected TopicMessageImpl(DiffusionMessageType type, string topic, DataMessageImpl message)
            : this(type, topic, (TopicAliasMap) null)
        {
            // Replaces the headers built from the topic with the source message's headers, then
            // copies its body.
            SetHeaders(message.GetHeaders().ToArray());
            SetBodyFromMessage(message);
        }

        protected void SetTopicName(string topicName)
        {
            TopicName = topicName;
        }

        [Obsolete("This method will be removed in future versions. There is no replacement available.")]
        public int Fragment()
        {
            // Messages that need no splitting go back to their standard type and give a count of
            // 0.
            if (!RequiresFragmentation)
            {
                MessageType = FragmentedMessageHelper.GetStandardMessageType(MessageType);
                return 0;
            }

            ByteBuffer buffer = GetBufferForReading();
            // A body that fits in one fragment is left whole.
            if (buffer.Limit <= FragmentSize)
            {
                MessageType = FragmentedMessageHelper.GetStandardMessageType(MessageType);
                return 0;
            }

            DiffusionMessageType fragmentedType = FragmentedMessageHelper.GetFragmentedMessageType(MessageType);

            Fragments = new List<ITopicMessage>();
            string name = SequenceGenerator.NextValue();
            // Ceiling division: 2500 bytes in 1000-byte fragments gives 2, and the remainder of
            // 500 raises it to 3.
            int numFragments = buffer.Remaining / FragmentSize;
            if ((buffer.Remaining % FragmentSize) != 0)
            {
                numFragments++;
            }
            int totalLength = buffer.Remaining;

            int chunkLength;
            int i = 0;
            // Chunks of 1000, 1000 and 500 bytes for the example; the loop ends when the buffer is
            // empty.
            while ((chunkLength = Math.Min(FragmentSize, buffer.Remaining)) > 0)
            {
                byte[] data = new byte[chunkLength];
                buffer.Get(data, 0, chunkLength);
                // Every fragment starts with the same sequence name so the receiver can group
                // them.
                var headers = new List<string> { name };

                if (i == 0)
                {
                    // The first fragment carries "1/3" and the total length "2500"; later
                    // fragments carry only "2" and "3".
                    headers.Add((i + 1) + "/" + numFragments);
                    headers.Add(Convert.ToString(totalLength));
                }
                else
                {
                    headers.Add(Convert.ToString(i + 1));
                }

                // Setting the fragmented type before duplicating makes the DeltaMessage and
                // TopicLoadMessage duplicates use FragmentSize as their capacity.
                MessageType = fragmentedType;
                ITopicMessage topicMessage = CreateDuplicateMessage(null);
                ((TopicMessageImpl)topicMessage).MessageType = fragmentedType;
                topicMessage.FragmentSize = FragmentSize;
                // Marked as a fragment, so RequiresFragmentation is false for it and it is never
                // split again.
                topicMessage.IsFragment = true;
                if (IsAckRequired())
                {
                    topicMessage.SetAckRequired();
                }
                // SetEncoding must be called after SetAckRequired (when present) to ensure additional headers 
                // are added in the correct order.
                topicMessage.SetEncoding(TheEncoding);

                if (i == 0)
                {
                    // Only the first fragment carries the original message's headers.
                    headers.AddRange(Headers);
                }
                topicMessage.SetHeaders(headers.ToArray());

                topicMessage.Put(data);

                Fragments.Add(topicMessage);

                i++;
            }

            // If no chunk was made, the standard type is restored.
            if (Fragments.Count == 0)
            {
                MessageType = FragmentedMessageHelper.GetStandardMessageType(MessageType);
            }

            LogService.Info("Number of fragments: " + Fragments.Count);

            // Fragments stays set, so HasBeenFragmented becomes true and later calls do not split
            // the message again.
            return Fragments.Count;
        }

        public override bool IsTopicMessage()
        {
            return true;
        }

        public override bool IsAckRequired()
        {
            return AckRequired;
        }

        protected override void ApplyFixedHeaders(List<string> headers, IMessageHeaderTransformer headerTransformer)
        {
            // An empty list leaves TopicName unchanged.
            if (headers.Count > 0)
            {
                TopicName = headers[0];
            }
        }

        protected override int GetNumberOfFixedHeaders()
        {
            // The topic header, plus the ACK id once one has been added.
            return thisRequiresAck ? 2 : 1;
        }

        public override int CompareTo(IMessageBase message)
        {
            if (message != null
                && message.IsTopicMessage())
            {
                // Two topic messages are ordered by a comparator chosen for this message's topic
                // name; anything else falls back to the base ordering.
                return
                    TopicMessageComparators.GetComparator(TopicName).Compare(this, message);
            }
            return base.CompareTo(message);
        }

        protected override string GetAckId()
        {
            // Null when no ACK was requested.
            return thisRequiresAck ? FixedHeaders[1] : null;
        }

        /// <summary>
        /// Changed only by the constructors, SetTopicName and ApplyFixedHeaders.
        /// </summary>
        public string TopicName { get; private set; }

        public bool IsFor(string topicPattern)
        {
            bool result;
            try
            {
                // A pattern that fails to parse or match gives false rather than an exception.
                var selector = TopicSelector.Parse(topicPattern);
                result = selector.Matches(TopicName);
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        public bool IsForTopic(string topicName)
        {
            // An exact, case-sensitive comparison that needs TopicName to be non-null.
            return TopicName.Equals(topicName);
        }

        public virtual bool IsTopicLoad
        {
            get { return false; }
        }

        public virtual bool IsFetchReply
        {
            get { return false; }
        }

        public virtual bool IsDelta
        {
            get { return false; }
        }

        [Obsolete("This property will be removed in future versions. There is no replacement available.")]
        public virtual bool IsFragment { get; set; }

        [Obsolete("This property will be removed in future versions. There is no replacement available.")]
        public bool HasBeenFragmented
        {
            get
            {
                if (Fragments == null || Fragments.Count == 0)
                {
                    return false;
                }
                return true;
            }
        }

        [Obsolete("This property will be removed in future versions. There is no replacement available.")]
        public bool RequiresFragmentation
        {
            get
            {
                // False for a fragment, for a message that has already been split, and when
                // FragmentSize is 0 or less.
                if (IsFragment || HasBeenFragmented || FragmentSize <= 0)
                {
                    return false;
                }
                return true;
            }
        }

        [Obsolete("This property will be removed in future versions. There is no replacement available.")]
        public List<ITopicMessage> Fragments { get; set; }

        [Obsolete("This property will be removed in future versions. There is no replacement available.")]
        public int FragmentSize { get; set; }

        [Obsolete("This property will be removed in future versions. There is no replacement available.")]
        public FragmentedMessageLifecycle FragmentedMessageLifecycle { get; set; }

        public TopicMessageImpl Duplicate()
        {
            // Subclasses build a bare message of the same kind; the headers, the body and the
            // fragment settings are then copied over.
            TopicMessageImpl duplicate = CreateDuplicateMessage(null);
            duplicate.SetHeaders(GetHeaders().ToArray());
            duplicate.SetBodyFromMessage(this);
            duplicate.IsFragment = IsFragment;
            duplicate.FragmentSize = FragmentSize;
            return duplicate;
        }

        public string SetAckRequired()
        {
            if (thisRequiresAck)
            {
                // A second call throws, so only one ACK id is ever added.
                throw new DiffusionMessageException("ACK required already set");
            }
            // The ACK id is added as a fixed header after the topic, which makes it
            // FixedHeaders[1] for a message with only a topic header.
            AddFixedHeader(ServerAckManager.NextMessageId());
            // Delta messages switch to DeltaAck and all others switch to LoadAck.
            MessageType = IsDelta ? DiffusionMessageType.DeltaAck : DiffusionMessageType.LoadAck;
            thisRequiresAck = true;
            return FixedHeaders[1];
        }

        /// <summary>
        /// Setting this gives the message its ACK id, as SetAckRequired does, so the server's ACK
        /// can be matched to it.
        /// </summary>
        public bool AckRequired
        {
            get { return thisRequiresAck; }
            set
            {
                // Setting false only clears the flag; an ACK id header and the ACK message type
                // set earlier stay in place.
                if (value && !thisRequiresAck)
                {
                    SetAckRequired();
                }
                thisRequiresAck = value;
            }
        }

        protected virtual void SetTopicHeader(string topic, TopicAliasMap topicAliasMap)
        {
            // The topic is the only fixed header; DeltaMessage swaps in its alias, and
            // TopicLoadMessage passes it through GetTopicLoadHeaderValue.
            SetFixedHeaders(new[] { topic });
        }
    }
}
