using EvteNex.DiffusionCore.Messaging.Topic;

using Buffering = EvteNex.DiffusionCore.Buffering;

using Enums = EvteNex.DiffusionCore.Enums;

namespace EvteNex.DiffusionCore.Messaging
{
    /**
     * Topic load message requiring acknowledgement.
     */
    public class TopicLoadMessageAck : TopicMessageImpl
    {
        /// <summary>
        /// An ID that is unique to this message, used for communication to the client.
        /// </summary>
        public override string AckId { get; set; }

        /**
         * Constructor.
         * 
         * @param buffer the buffer from which to construct the message
         */
        public TopicLoadMessageAck(Buffering::ByteBuffer buffer)
            : base(Enums::DiffusionMessageType.LoadAck, buffer)
        {
        }

        /**
         * Copy constructor for sub class.
         * 
         * @param message the message to copy
         */
        public TopicLoadMessageAck(IExternalMessage message)
            : base(message)
        {
        }

        /**
         * Constructor.
         * 
         * @param ackId the acknowledgement id
         */
        public TopicLoadMessageAck(string ackId)
            : this((Buffering::ByteBuffer)null)
        {
            // The buffer is null, so this constructs the message with no parsed content before the
            // ack id is set.
            AckId = ackId;
        }

        /**
         * {@inheritDoc}
         * 
         * @see com.evtenex.diffusion.message.IExternalMessage#isAckRequired()
         */
        public override bool IsAckRequired()
        {
            // This message type always requires an ack.
            return true;
        }

        protected override void ApplyFixedHeaders(System.Collections.Generic.List<string> headers, Buffering.Service.IMessageHeaderTransformer headerTransformer)
        {
            // The second fixed header holds the ack id, which is why two fixed headers are
            // declared.
            AckId = headers[1];
            base.ApplyFixedHeaders(headers,headerTransformer);
        }

        protected override int GetNumberOfFixedHeaders()
        {
            return 2;
        }

        public override TopicMessageImpl CreateDuplicateMessage(Topic.TopicAliasMap topicAliasMap)
        {
            // The duplicate is a plain load message for the same topic, so the ack id and the ack
            // requirement are not carried over.
            return new Topic.TopicLoadMessage(TopicName, 0);
        }

        public override bool IsTopicLoad
        {
            get
            {
                return true;
            }
        }
    }
}
