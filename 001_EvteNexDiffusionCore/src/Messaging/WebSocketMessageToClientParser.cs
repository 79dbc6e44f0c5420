/*
 * Turns one inbound WebSocket frame into a typed message object. Unpack reads the leading type
 * byte, maps it to its standard type and switches on that. Topic-bearing kinds wrap a
 * WebSocketTopicMessage built from the rest of the buffer. Topic status, ping and ack bodies are
 * decoded as UTF-8 text by the private helpers below. The buffer is read from its current
 * position, so it must sit at the start of a frame, and unknown types raise
 * InboundMessageException.
 */
using System;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.Messaging.Ack;
using EvteNex.DiffusionCore.Messaging.Enums;
using EvteNex.DiffusionCore.Messaging.Fragmentation;
using EvteNex.DiffusionCore.Messaging.Ping;
using EvteNex.DiffusionCore.Messaging.Topic;

namespace EvteNex.DiffusionCore.Messaging
{
    public class WebSocketMessageToClientParser : MessageParser
    {
        /// <exception cref="InboundMessageException">A problem occurred while validating the message.</exception>
        public override MessageImpl Unpack(ByteBuffer buffer, TopicAliasMap topicAliasMap)
        {
            // Reading the type byte advances the buffer, so every constructor and helper below
            // sees only the header and body. Any byte value casts to the enum without error, and
            // an unknown one reaches the default case.
            DiffusionMessageType rawType = (DiffusionMessageType) buffer.Get();
            // The switch is keyed on the standard type, so related raw type values share one case;
            // rawType is kept for the cases that still pass it on.
            DiffusionMessageType messageType = FragmentedMessageHelper.GetStandardMessageType(rawType);

            MessageImpl message;
            try
            {
                switch (messageType)
                {
                    case DiffusionMessageType.Delta:
                        // Delta, Load and FetchReply pass rawType to WebSocketTopicMessage,
                        // whereas the command and ack cases pass the standard messageType, so
                        // MessageType differs between the two groups.
                        message = new DeltaMessage(new WebSocketTopicMessage(rawType, buffer, topicAliasMap));
                        break;
                    case DiffusionMessageType.Load:
                        message = new TopicLoadMessage(new WebSocketTopicMessage(rawType, buffer, topicAliasMap));

                        break;
                    case DiffusionMessageType.CommandNotification:
                        message = new CommandNotificationMessage(new WebSocketTopicMessage(messageType, buffer, topicAliasMap));
                        break;
                    case DiffusionMessageType.CommandLoad:
                        message = new CommandLoadMessage(new WebSocketTopicMessage(messageType, buffer, topicAliasMap));
                        break;
                    case DiffusionMessageType.FetchReply:
                        message = new FetchReplyMessage(new WebSocketTopicMessage(rawType, buffer, topicAliasMap));
                        break;
                    case DiffusionMessageType.TopicStatus:
                        message = CreateTopicStatusMessage(buffer);
                        break;
                    case DiffusionMessageType.PingServer:
                        message = CreateServerPingMessage(buffer);
                        break;
                    case DiffusionMessageType.PingClient:
                        message = CreateClientPingMessage(buffer);
                        break;
                    case DiffusionMessageType.DeltaAck:
                        message = new DeltaMessageAck(new WebSocketTopicMessage(messageType, buffer, topicAliasMap));
                        break;
                    case DiffusionMessageType.LoadAck:
                        message = new TopicLoadMessageAck(new WebSocketTopicMessage(messageType, buffer, topicAliasMap));
                        break;
                    case DiffusionMessageType.Ack:
                        message = CreateAckMessage(buffer);
                        break;
                    case DiffusionMessageType.Abort:
                        // Abort, CredentialsRejected and Close read nothing past the type byte,
                        // and CredentialsRejected is built with empty credentials rather than any
                        // taken from the frame.
                        message = new AbortNotificationMessage();
                        break;
                    case DiffusionMessageType.CredentialsRejected:
                        message = new CredentialsRejectedMessage(new Credentials("", ""));
                        break;
                    case DiffusionMessageType.Close:
                        message = new CloseRequestMessage();
                        break;
                    case DiffusionMessageType.CancelFragmented:
                        // Only the text up to RECORD_DELIMITER is read here; anything after it
                        // stays in the buffer.
                        message = new CancelFragmentedMessage(MessageUtils.GetUntil(buffer, MessageBase.RECORD_DELIMITER));
                        break;
                    default:
                        // This is thrown inside the try, but the catch below rethrows it
                        // unchanged, so callers receive InboundMessageException itself.
                        throw new InboundMessageException("Unrecognised message type: " + messageType);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return message;
        }

        /// <summary>
        /// The body is fields split by FIELD_DELIMITER_CHAR. The topic name is the first field's
        /// text before any '!', and the status is the second field. Fewer than two fields throws
        /// IndexOutOfRangeException. A second field of R, after trimming, gives TopicRemoved, as the
        /// binary parse does; any other is read as A.
        /// </summary>
        private static TopicStatusMessage CreateTopicStatusMessage(ByteBuffer buffer)
        {
            var rawMessage = System.Text.Encoding.UTF8.GetString(MessageUtils.GetRemaining(buffer));
            var splitMessage = rawMessage.Split(MessageBase.FIELD_DELIMITER_CHAR);

            var topicParts = splitMessage[0].Split('!');

            // For example, a second field of " R" trims to R and yields TopicRemoved, while A or
            // any other text yields A.
            var stringStatus = splitMessage[1].Trim() == TopicStatus.R.ToString() 
                                   ? TopicStatus.R.ToString() 
                                   : TopicStatus.A.ToString();

            var topicStatus = stringStatus == TopicStatus.R.ToString() ? TopicStatus.TopicRemoved : TopicStatus.A;

            return new TopicStatusMessage(topicParts[0], topicStatus);
        }

        private static ServerPingMessageImpl CreateServerPingMessage(ByteBuffer buffer)
        {
            var rawMessage = System.Text.Encoding.UTF8.GetString(MessageUtils.GetRemaining(buffer));

            var splitMessage = rawMessage.Split(MessageBase.FIELD_DELIMITER_CHAR);

            // Field 0 is parsed as Int64, and field 1 is parsed as Int32 after its last character
            // is dropped; for example, a second field of 250 plus one trailing character gives
            // 250. A body with one field throws IndexOutOfRangeException, and non-numeric text
            // makes Convert throw FormatException.
            return new ServerPingMessageImpl(Convert.ToInt64(splitMessage[0]),
                                             Convert.ToInt32(splitMessage[1].Substring(0, splitMessage[1].Length - 1)));
        }

        private static ClientPingMessageImpl CreateClientPingMessage(ByteBuffer buffer)
        {
            var rawMessage = System.Text.Encoding.UTF8.GetString(MessageUtils.GetRemaining(buffer));
            // The whole body minus its last character is the Int64 ping value. A body with no
            // characters makes Substring throw ArgumentOutOfRangeException because the length
            // becomes -1.
            return new ClientPingMessageImpl(Convert.ToInt64(rawMessage.Substring(0, rawMessage.Length - 1)));
        }

        private static AckMessage CreateAckMessage(ByteBuffer buffer)
        {
            var rawMessage = System.Text.Encoding.UTF8.GetString(MessageUtils.GetRemaining(buffer));
            // The ack id is the body text with its last character removed, as in the ping parsers,
            // and a body with no characters throws the same way.
            return new AckMessage(rawMessage.Substring(0, rawMessage.Length - 1));
        }
    }
}
