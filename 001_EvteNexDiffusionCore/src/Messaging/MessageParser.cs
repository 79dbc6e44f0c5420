using System;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Messaging.Ping;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionCore.Messaging.Ack;
using EvteNex.DiffusionCore.Messaging.Fragmentation;

namespace EvteNex.DiffusionCore.Messaging
{
	/// <summary>
	/// Unpacks a raw buffer into a message. Specific message parsers exist
	/// for messages at the client and event publisher levels.
	/// </summary>
    public abstract class MessageParser : IMessageParser
    {
		/// <summary>
		/// A utility message used to extract a message type
		/// from a buffer.
		/// </summary>
		/// <param name="buffer">A byte buffer containing a message</param>
		/// <returns>The DiffusionMessageType associated with the buffer</returns>
        public static DiffusionMessageType GetMessageType(ByteBuffer buffer)
        {
            // Checking the static header length first means a truncated buffer raises a message
            // exception instead of a read past the limit.
            if (buffer.Limit < MessageUtils.GetStaticHeaderLength())
            {
                throw new DiffusionMessageException("Short Message - only " + buffer.Limit + " bytes");
            }

            // The type may still carry the fragmented flag; callers strip it if needed.
            return MessageUtils.GetMessageType(buffer);
        }

        /// <summary>
        /// Unpacks a ByteBuffer and returns a MessageImpl derived object encapsulating the messages
        /// </summary>
        /// <param name="buffer"> Byte buffer containing the bytes in the message which need to be unpacked </param>
        /// <param name="topicAliasMap">a map from aliases to topic names</param>
        /// <returns> A new MessageImpl derived object containing meaningful data noted from the parsed ByteBuffer</returns>
        public abstract MessageImpl Unpack(ByteBuffer buffer, TopicAliasMap topicAliasMap);
    }        
}
