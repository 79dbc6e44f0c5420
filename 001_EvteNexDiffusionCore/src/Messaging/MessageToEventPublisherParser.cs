using System;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Messaging.Topic;

namespace EvteNex.DiffusionCore.Messaging
{
	/// <summary>
	/// A specific parser implementation for messages sent to the event publisher.
	/// </summary>
	public class MessageToEventPublisherParser : MessageParser
	{
		/// <summary>
		/// Unpacks the specified buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="topicAliasMap">The topic alias map.</param>
		/// <returns></returns>
        /// <exception cref="InboundMessageException">Unrecognised message type + msgType</exception>
        public override MessageImpl Unpack(ByteBuffer buffer, TopicAliasMap topicAliasMap)
        {
            // Unlike the client parser, the fragmented flag is not cleared here, so fragmented
            // types fall through to the rejection below.
            DiffusionMessageType msgType = GetMessageType(buffer);
            try
            {
                if (msgType == DiffusionMessageType.Delta)
                {
                    // No alias map is used on this path, so topics are not resolved from aliases.
                    return new DeltaMessage(buffer, null);
                }
                if (msgType == DiffusionMessageType.Command)
                {
                    return new CommandMessage(buffer, null);
                }
                if (msgType == DiffusionMessageType.Close)
                {
                    return new CloseRequestMessage();
                }
            }
            catch (Exception)
            {
                throw;
            }

            // Reached for any type other than Delta, Command or Close.
            throw new InboundMessageException("Unrecognised message type " + msgType);
        }
    }
}
