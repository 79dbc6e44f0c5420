/*
 * Parses the server's reply to a connect request. It checks the protocol byte, records the version
 * in ConnectionResponse.ResponseVersion, returns the message length size through the ref
 * parameter, and returns the remaining bytes decoded as UTF-8; a malformed reply throws
 * OutboundConnectionException.
 */
using System;
using System.Text;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Exceptions;


namespace EvteNex.DiffusionCore.Connection.Connectors
{
    /// <summary>
    /// Provides utility methods for handling Diffusion connections.
    /// </summary>
    internal static class ConnectionUtils
    {
        /// <summary>
        /// Message byte marking end of message.
        /// </summary>
        public const byte EndOfMessage = 0;

        /// <summary>
        /// Message character marking end of message.
        /// </summary>
        public const char EndOfMessageChar = '\0';

        public static String ProcessConnectionResponse(ByteBuffer buffer, ref int messageLengthSize)
        {
            if (buffer.Limit == 0)
            {
                throw new OutboundConnectionException("Empty connection response");
            }
            if (buffer.Limit < 3)
            {
                throw new OutboundConnectionException("Short connection response: " + buffer.ToHexString());
            }

            var b = buffer.Get();
            if (b != ConnectionProtocol.connectProtocolByte)
            {
                throw new OutboundConnectionException("Invalid returned protocol byte: " + b);
            }

            b = buffer.Get();
            ConnectionResponse.ResponseVersion = b;

            // Reads the third header byte only to move past it; its value is discarded.
            buffer.Get();

            // A three-byte reply passes the first length check and sets ResponseVersion, then
            // fails here, so messageLengthSize is never assigned.
            if (buffer.Limit < 4)
            {
                throw new OutboundConnectionException("Short connection response '" + buffer.ToHexString() + "'");
            }
            messageLengthSize = buffer.Get();

            // Sized as the limit minus the four header bytes; for example, a seven-byte reply
            // ending in ASCII '1', '0', '0' returns "100", which equals ResponseOkString.
            var dst = new byte[buffer.Limit - 4];
            buffer.Get(dst);

            return Encoding.UTF8.GetString(dst);
        }
    }
}
