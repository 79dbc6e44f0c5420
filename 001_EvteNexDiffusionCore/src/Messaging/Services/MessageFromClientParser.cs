/*
 * Decodes one message sent by a client from a byte buffer into the matching message object. Unpack
 * reads the message type with the inherited GetMessageType, then picks a constructor for that
 * type, and that constructor reads the rest of its own message from the same buffer. Any type
 * outside the accepted set ends in an InboundMessageException, and exceptions thrown by the
 * constructors reach the caller.
 */
using System;

using EvteNex.DiffusionCore.Buffering;

using EvteNex.DiffusionCore.Messaging;

using EvteNex.DiffusionCore.Messaging.Ack;

using EvteNex.DiffusionCore.Messaging.Ping;

using EvteNex.DiffusionCore.Messaging.Topic;

using EvteNex.DiffusionCore.Enums;

using Exceptions = EvteNex.DiffusionCore.Exceptions;

namespace EvteNex.DiffusionCore.Messaging.Services
{
    public class MessageFromClientParser : MessageParser
    {
        /// <summary>
        /// The server only accepts
        /// DiffusionMessageType's Delta , DeltaAck , Ack ,  TopicAdd , TopicRemove ,
        /// ClientPing , ServerPing , Credentials , Fetch and Close from clients
        /// </summary>
        /// <param name="buffer">The buffer holding the bytes to Unpack</param>
        /// <param name="topicAliasMap">Containing the mapping of topic names to aliases</param>
        /// <returns>Returns a complete message or NULL</returns>
        public override MessageImpl Unpack(ByteBuffer buffer, TopicAliasMap topicAliasMap)
        {
            DiffusionMessageType messageType = GetMessageType(buffer);

            MessageImpl messageImpl;
            try
            {
                // Ten types are accepted, each mapped to one message class that reads its own
                // fields from the buffer; the two ping types go to separate server and client ping
                // classes.
                switch (messageType)
                {
                    case DiffusionMessageType.Delta:
                        messageImpl = new DeltaMessage(buffer, null);
                        break;
                    case DiffusionMessageType.DeltaAck:
                        messageImpl = new DeltaMessageAck(buffer);
                        break;
                    case DiffusionMessageType.Ack:
                        messageImpl = new AckMessage(buffer);
                        break;
                    case DiffusionMessageType.TopicAdd:
                        messageImpl = new TopicAddMessage(buffer);
                        break;
                    case DiffusionMessageType.TopicRemove:
                        messageImpl = new TopicRemoveMessage(buffer);
                        break;
                    case DiffusionMessageType.PingServer:
                        messageImpl = new ServerPingMessageImpl(buffer);
                        break;
                    case DiffusionMessageType.PingClient:
                        messageImpl = new ClientPingMessageImpl(buffer);
                        break;
                    case DiffusionMessageType.Credentials:
                        messageImpl = new CredentialsMessage(buffer);
                        break;
                    case DiffusionMessageType.Fetch:
                        messageImpl = new FetchMessage(buffer);
                        break;
                    case DiffusionMessageType.Close:
                        // This case builds the message without passing the buffer, so any bytes
                        // after the type are not read here.
                        messageImpl = new CloseRequestMessage();
                        break;
                    default:
                        // Any other type is rejected, and the exception text includes the type
                        // value; for example, a Load message arriving from a client ends here.
                        throw new Exceptions.InboundMessageException(
                            "Unrecognised message type: " + messageType);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return messageImpl;
        }
    }
}
