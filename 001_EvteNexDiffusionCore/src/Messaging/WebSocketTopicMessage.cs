/*
 * Splits a topic message body into header fields and payload. The constructor reads text up to
 * RECORD_DELIMITER, splits it on FIELD_DELIMITER_CHAR into Headers, and keeps every remaining byte
 * as Data, so the buffer is consumed to its end. The alias map, when supplied, becomes
 * HeaderTransformer; the two-argument constructor leaves it null.
 */
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionCore.Buffering.Service;

namespace EvteNex.DiffusionCore.Messaging
{
    public class WebSocketTopicMessage : IExternalMessage
    {
        public DiffusionMessageType MessageType { get; set; }
        public string[] Headers { get; set; }
        public byte[] Data { get; set; }
        public IMessageHeaderTransformer HeaderTransformer { get; set; }

        public WebSocketTopicMessage(DiffusionMessageType type, ByteBuffer buffer) 
            :this(type, buffer, null)
        {
        }

        public WebSocketTopicMessage(DiffusionMessageType type, ByteBuffer buffer, TopicAliasMap topicAliasMap)
        {
            MessageType = type;
            string rawHeader = MessageUtils.GetUntil(buffer, MessageBase.RECORD_DELIMITER);
            Headers = rawHeader.Split(MessageBase.FIELD_DELIMITER_CHAR);
            
            //Carry on to the end of message, that's the payload
            Data = MessageUtils.GetRemaining(buffer);

            HeaderTransformer = topicAliasMap;
        }
    }
}
