using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Connection.Connectors;
using EvteNex.DiffusionCore.Connection.Connectors.ExternalClient;
using EvteNex.DiffusionCore.Messaging.Topic;

namespace EvteNex.DiffusionCore.BufferUnpacker
{
    /// <summary>
    /// Cuts a stream of WebSocket frames (RFC 6455, unmasked as a server sends them) into their
    /// payloads and hands each data payload to the handler, which reads the message type from its
    /// first byte. Control frames carry no message and are passed over.
    /// </summary>
    public class WebSocketMessageBufferUnpacker : DiffusionBufferUnpacker
    {
        private const int ControlOpcodes = 0x08;

        public WebSocketMessageBufferUnpacker(IDiffusionBufferMessageHandler handler, TopicAliasMap topicAliasMap)
            : base(handler, topicAliasMap)
        {
        }

        /// <summary>
        /// The message length size is not used: a frame carries the length of its payload.
        /// </summary>
        protected override void UnpackInput(int messageLengthSize)
        {
            byte[] payload;
            bool isControl;
            while ((payload = NextPayload(out isControl)) != null)
            {
                if (!isControl)
                {
                    theHandler.HandleBufferMessage(new ByteBuffer(payload), theTopicAliasMap);
                }
            }
        }

        /// <summary>
        /// The payload of the next frame when all of it has arrived, otherwise null with the position
        /// left on the frame's first byte.
        /// </summary>
        private byte[] NextPayload(out bool isControl)
        {
            int start = InputBuffer.Position;
            isControl = false;
            if (InputBuffer.Remaining < 2)
            {
                return null;
            }
            isControl = (InputBuffer.Get() & ControlOpcodes) != 0;
            long length = InputBuffer.Get() & 0x7F;
            int extension = length == WebSocketConstants.payloadLengthSize2 ? 2 : length == WebSocketConstants.payloadLengthSize8 ? 8 : 0;
            if (InputBuffer.Remaining < extension)
            {
                InputBuffer.Position = start;
                return null;
            }
            if (extension == 2)
            {
                length = InputBuffer.GetInt16() & 0xFFFF;
            }
            else if (extension == 8)
            {
                length = InputBuffer.GetInt64();
            }
            if (InputBuffer.Remaining < length)
            {
                InputBuffer.Position = start;
                return null;
            }
            var payload = new byte[length];
            InputBuffer.Get(payload);
            return payload;
        }
    }
}
