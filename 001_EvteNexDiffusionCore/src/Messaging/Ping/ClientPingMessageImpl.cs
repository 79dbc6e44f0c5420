using System.Linq;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Enums;
using EvteNex.DiffusionCore.Exceptions;
using System.Xml.Serialization;

namespace EvteNex.DiffusionCore.Messaging.Ping
{
    /// <summary>
    /// A message sent by a client to the server to indicate that client should be included in round trip time calculations.
    /// </summary>
    public class ClientPingMessageImpl : PingMessageImpl
    {
		/// <summary>
		/// Create a ClientPingMessageImpl from a ByteBuffer
		/// </summary>
		/// <param name="buffer">The byte array containing the message</param>
        public ClientPingMessageImpl(ByteBuffer buffer) : base(DiffusionMessageType.PingClient, buffer)
        {
        }

		/// <summary>
		/// Create ClientPingMessageImpl containing the specified time in its header
		/// </summary>
		/// <param name="creationTime">The creation time of the ping message</param>
        public ClientPingMessageImpl(long creationTime) : base(DiffusionMessageType.PingClient, creationTime)
        {
        }

		/// <summary>
		/// Create a new ClientPingMessageImpl with the time in the header set to now
		/// </summary>
        public ClientPingMessageImpl() : base(DiffusionMessageType.PingClient)
        {
        }
    }
}
