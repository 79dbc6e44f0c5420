/*
 * Turns a raw inbound buffer from the server into a typed message object. The type is read through
 * the base class's length-checked helper, and the fragment flag is stripped so fragmented and
 * plain variants share one branch. A switch then picks the message class and hands the topic alias
 * map only to the classes that resolve topic aliases.
 */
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
	/// A specific parser for messages in the client connection.
	/// </summary>
	public class MessageToClientParser : MessageParser
	{
		/// <summary>
		/// Unpacks the specified buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="topicAliasMap">The topic alias map.</param>
		/// <returns></returns>
		/// <exception cref="InboundMessageException">Unrecognised message type: + baseMessageType</exception>
        public override MessageImpl Unpack(ByteBuffer buffer, TopicAliasMap topicAliasMap)
        {
            // Throws DiffusionMessageException when the buffer's limit is below the static header
            // length, so no case below is reached with a buffer too short for the static header.
            var typeFromBuffer = GetMessageType(buffer);
            // Masking with 191 clears only bit 64, the flag tested by
            // FragmentedMessageHelper.IsFragmentedType. For example, a type byte of 65 becomes 65
            // & 191 = 1, and a byte without that bit passes through unchanged, so each fragmented
            // type lands in its plain type's case.
            var baseMessageType = FragmentedMessageHelper.GetStandardMessageType(typeFromBuffer);

            MessageImpl msg;

            try
            {
                switch (baseMessageType)
                {
                    // Only the Delta, Load, FetchReply, CommandLoad and CommandNotification cases
                    // receive the topic alias map. The other cases are built from the buffer
                    // alone, or from nothing for Abort and Close.
                    case DiffusionMessageType.Delta:
                        msg = new DeltaMessage(buffer, topicAliasMap); break;
                    case DiffusionMessageType.Load:
                        msg = new TopicLoadMessage(buffer, topicAliasMap); break;
                    case DiffusionMessageType.TopicAdd:
                        msg = new TopicAddMessage(buffer); break;
                    case DiffusionMessageType.TopicRemove:
                        msg = new TopicRemoveMessage(buffer); break;
                    case DiffusionMessageType.FetchReply:
                        msg = new FetchReplyMessage(buffer, topicAliasMap); break;
                    case DiffusionMessageType.TopicStatus:
                        msg = new TopicStatusMessage(buffer); break;
                    case DiffusionMessageType.PingServer:
                        msg = new ServerPingMessageImpl(buffer); break;
                    case DiffusionMessageType.PingClient:
                        msg = new ClientPingMessageImpl(buffer); break;
                    case DiffusionMessageType.DeltaAck:
                        msg = new DeltaMessageAck(buffer); break;
                    case DiffusionMessageType.LoadAck:
                        msg = new TopicLoadMessageAck(buffer); break;
                    case DiffusionMessageType.Ack:
                        msg = new AckMessage(buffer); break;
                    case DiffusionMessageType.Abort:
                        msg = new AbortNotificationMessage(); break;
                    case DiffusionMessageType.CredentialsRejected:
                        msg = new CredentialsRejectedMessage(buffer); break;
                    case DiffusionMessageType.Close:
                        msg = new CloseRequestMessage(); break;
                    case DiffusionMessageType.CommandLoad:
                        msg = new CommandLoadMessage(buffer, topicAliasMap); break;
                    case DiffusionMessageType.CommandNotification:
                        msg = new CommandNotificationMessage(buffer, topicAliasMap); break;
                    case DiffusionMessageType.CancelFragmented:
                        msg = new CancelFragmentedMessage(buffer); break;
                    // Any type without a case ends parsing with an InboundMessageException that
                    // names the masked type, so a fragmented unknown type is reported without its
                    // flag bit.
                    default:
                        throw new InboundMessageException("Unrecognised message type: " + baseMessageType);
                }
            }
            catch (Exception)
            {
                throw;
            }

            return msg;
        }
    }
}
