/*
 * Defines the library's exception types as a hierarchy rooted in DiffusionBaseException, whose
 * constructors log the message or inner exception. Merely constructing any of these types writes a
 * log entry, except TopicInvalidException, which derives straight from Exception. Connection, API
 * and property errors derive through DiffusionException, while DecryptException,
 * DiffusionFatalException and DiffusionMessageException sit directly under the base.
 * IsFatalException on the base returns true only for DiffusionFatalException.
 * InboundConnectionException can also build its message from a socket event argument, adding the
 * remote address and a location lookup.
 */
using System;

namespace EvteNex.DiffusionCore.Exceptions
{
    /// <summary>
    /// The base class for any semi-sensible Diffusion related Exception.(as
    /// opposed to DiffusionBaseException).
    /// </summary>
    public class DiffusionException : DiffusionBaseException
    {
        public DiffusionException(String message) : base(message)
        {
        }

        public DiffusionException(String message, Exception ex) : base(message, ex)
        {
        }
    }

    public class ClientException : DiffusionException
    {
        public ClientException(String message) : base(message) { }
        public ClientException(String message, Exception ex) : base(message, ex) { }
    }

    public class ConnectionException : DiffusionException
    {
        public ConnectionException(String message) : base(message) { }

        public ConnectionException(String message, Exception ex) : base(message, ex) { }
    }

    /// <summary>
    /// Error returned when decryption attempt fails
    /// </summary>
    public class DecryptException : DiffusionBaseException
    {
        private byte[] thePayload;

        /// <summary>
        /// Construct this exception with a defined payload
        /// </summary>
        /// <param name="payLoad"></param>
        public DecryptException(byte[] payLoad)
            : base("Unable to decrypt")
        {
            thePayload = payLoad;
        }

        public string GetHexMessage()
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// General errors relating to the Diffusion API
    /// </summary>
    public class DiffusionAPIException : DiffusionException
    {
        public DiffusionAPIException(String message) : base(message) { }

        public DiffusionAPIException(String message, Exception ex) : base(message, ex) { }
    }

    public class DiffusionConnectionException : DiffusionException
    {
        public DiffusionConnectionException(String message) : base(message) { }

        public DiffusionConnectionException(String message, Exception ex) : base(message, ex) { }
    }

    public class DiffusionFatalException : DiffusionBaseException
    {
        /// <summary>
        /// Offers only the constructor with an inner exception, which the base logs.
        /// </summary>
        public DiffusionFatalException(String message, Exception ex) : base(message, ex) { }
    }

    public class DiffusionMessageException : DiffusionBaseException
    {
        public DiffusionMessageException(String message) : base(message) { }

        public DiffusionMessageException(String message, Exception ex) : base(message, ex) { }
    }

    public class DiffusionPropertyException : DiffusionAPIException
    {
        public DiffusionPropertyException(String message) : base(message) { }

        public DiffusionPropertyException(String message, Exception ex) : base(message, ex) { }
    }

    public class InboundConnectionException : ConnectionException
    {
        public InboundConnectionException(String message) : base(message) { }

        public InboundConnectionException(String message, Exception ex) : base(message, ex) { }

        /// <summary>
        /// Passes the composed text to the base, so the logged message already includes the address
        /// details.
        /// </summary>
        public InboundConnectionException(System.Net.Sockets.SocketAsyncEventArgs args, string message)
            : base(FormatMessage(args, message))
        {

        }

        /// <summary>
        /// With null args the message is returned unchanged. Otherwise it becomes the message
        /// followed by " ( from ", the remote address and location details, and a closing bracket.
        /// </summary>
        private static string FormatMessage(System.Net.Sockets.SocketAsyncEventArgs args, string message)
        {
            if (args == null)
                return message;

            System.Text.StringBuilder sb = new System.Text.StringBuilder(message);
            sb.Append(" ( from ");
            // ReceiveMessageFromPacketInfo is only filled by ReceiveMessageFrom operations. For
            // other operations its Address is null, and the resulting exception, like any failure
            // of the lookup, appends the fallback text instead.
            try
            {
                string address = args.ReceiveMessageFromPacketInfo.Address.ToString();
                sb.Append(address);
                // The location lookup is called while the exception is being constructed, and its
                // IpAddress and LocationCode are appended with a comma between them.
                var location = EvteNex.DiffusionCore.IPLocation.IpLocator.LookupCustomIp(address, EvteNex.DiffusionCore.IPLocation.IpServerType.GeoBytes);
                sb.Append(location.IpAddress + "," + location.LocationCode);
            }
            catch (Exception) { sb.Append("unknown address."); }
            sb.Append(")");
            return sb.ToString();
        }
    }

    public class InboundMessageException : DiffusionException
    {
        private const String DefaultMessage = "Inbound message processing exception";

        public InboundMessageException(String message) : base(message) { }

        /// <summary>
        /// Uses the fixed DefaultMessage text and keeps ex as the inner exception, which the base
        /// logs.
        /// </summary>
        public InboundMessageException(Exception ex) : base(DefaultMessage, ex) { }
    }

    public class InboundProtocolException : DiffusionException
    {
        private const String INBOUND_PROTOCOL_EXCEPTION = "Inbound protocol exception";

        public InboundProtocolException(String message) : base(message) { }

        public InboundProtocolException(Exception ex) : base(INBOUND_PROTOCOL_EXCEPTION, ex) { }
    }

    public class InvalidTopicException : DiffusionException
    {
        public InvalidTopicException(String message) : base(message) { }

        public InvalidTopicException(String message, Exception ex) : base(message, ex) { }
    }

    public class NotCompressedException : DiffusionException
    {
        private const String NotCompressedMessage = "Invalid Message Encoding";

        /// <summary>
        /// Takes no arguments, so every instance carries the same Invalid Message Encoding text.
        /// </summary>
        public NotCompressedException() : base(NotCompressedMessage) { }
    }

    public class OutboundConnectionException : ConnectionException
    {
        public OutboundConnectionException(String message) : base(message) { }

        public OutboundConnectionException(String message, Exception ex) : base(message, ex) { }
    }

    /// <summary>
    /// Derives from Exception rather than DiffusionBaseException, so it is not logged on
    /// construction and has no IsFatalException.
    /// </summary>
    public class TopicInvalidException : Exception
    {
        public TopicInvalidException(String message) : base(message) { }

        public TopicInvalidException(String message, Exception ex) : base(message, ex) { }
    }
}
